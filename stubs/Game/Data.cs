// Stand-in for the game's basic data types, so that the plug-in runs here: zone keys, the stable
// string hash, object ids, the value keys of objects and the network package.
using System;
using System.IO;
using UnityEngine;

public struct Vector2s : IEquatable<Vector2s>
{
    public short x, y;

    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }

    public bool Equals(Vector2s other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2s other && Equals(other);
    public override int GetHashCode() => (x << 16) ^ (ushort)y;
    public static bool operator ==(Vector2s a, Vector2s b) => a.Equals(b);
    public static bool operator !=(Vector2s a, Vector2s b) => !a.Equals(b);
    public override string ToString() => $"({x}, {y})";
}

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same on every run and machine (32-bit FNV-1a over the UTF-16 code units).</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in text)
            {
                hash = (hash ^ (byte)c) * 16777619;
                hash = (hash ^ (byte)(c >> 8)) * 16777619;
            }
            return (int)hash;
        }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public long UserID { get; }
    public uint ID { get; }

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>The hashes of the value keys that the game itself writes on objects.</summary>
public static class ZDOVars
{
    public static readonly int s_text = "text".GetStableHashCode();
    public static readonly int s_author = "author".GetStableHashCode();
    public static readonly int s_authorDisplayName = "authorDisplayName".GetStableHashCode();
    public static readonly int s_TCData = "TCData".GetStableHashCode();
    public static readonly int s_scaleHash = "scale".GetStableHashCode();
    public static readonly int s_scaleScalarHash = "scaleScalar".GetStableHashCode();
}

/// <summary>A message as it travels between peers: values written in order and read back in order.</summary>
public class ZPackage
{
    private readonly MemoryStream _stream = new MemoryStream();
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;

    public ZPackage()
    {
        _writer = new BinaryWriter(_stream);
        _reader = new BinaryReader(_stream);
    }

    public int GetPos() => (int)_stream.Position;
    public void SetPos(int pos) => _stream.Position = pos;

    public void Write(int value) => _writer.Write(value);
    public void Write(float value) => _writer.Write(value);
    public void Write(string value) => _writer.Write(value);
    public void Write(byte[] value) { _writer.Write(value.Length); _writer.Write(value); }
    public void Write(Vector3 value) { Write(value.x); Write(value.y); Write(value.z); }
    public void Write(Quaternion value) { Write(value.x); Write(value.y); Write(value.z); Write(value.w); }
    public void Write(ZDOID id) { _writer.Write(id.UserID); _writer.Write(id.ID); }

    public int ReadInt() => _reader.ReadInt32();
    public float ReadSingle() => _reader.ReadSingle();
    public string ReadString() => _reader.ReadString();
    public byte[] ReadByteArray() => _reader.ReadBytes(_reader.ReadInt32());
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(_reader.ReadInt64(), _reader.ReadUInt32());
}
