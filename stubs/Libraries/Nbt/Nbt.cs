// Stand-in for Cyotek.Data.Nbt (not served by any registry): builds and writes uncompressed,
// big-endian NBT, the format of the game's servers.dat.
using System.Buffers.Binary;
using System.Text;

namespace Cyotek.Data.Nbt;

public abstract class Tag(string? name)
{
    public string? Name { get; } = name;
    internal abstract byte Type { get; }
    internal abstract void WritePayload(Stream stream);

    internal static void WriteString(Stream stream, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        Span<byte> length = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(length, (ushort)bytes.Length);
        stream.Write(length);
        stream.Write(bytes);
    }

    internal void WriteNamed(Stream stream)
    {
        stream.WriteByte(Type);
        WriteString(stream, Name ?? "");
        WritePayload(stream);
    }
}

public sealed class TagString(string? name, string value) : Tag(name)
{
    public string Value { get; } = value;
    internal override byte Type => 8;
    internal override void WritePayload(Stream stream) => WriteString(stream, Value);
}

public sealed class TagByte(string? name, byte value) : Tag(name)
{
    public byte Value { get; } = value;
    internal override byte Type => 1;
    internal override void WritePayload(Stream stream) => stream.WriteByte(Value);
}

public sealed class TagCollection : List<Tag>
{
    public void Add(string name, string value) => Add(new TagString(name, value));
    public void Add(string name, bool value) => Add(new TagByte(name, value ? (byte)1 : (byte)0));
}

public sealed class TagCompound(string? name = null) : Tag(name)
{
    public TagCollection Value { get; } = [];
    internal override byte Type => 10;

    internal override void WritePayload(Stream stream)
    {
        foreach (var tag in Value) tag.WriteNamed(stream);
        stream.WriteByte(0);
    }
}

public sealed class TagList(string? name = null) : Tag(name)
{
    public List<Tag> Value { get; } = [];
    internal override byte Type => 9;

    /// <summary>Element type, then a big-endian count, then each element's payload without a name.</summary>
    internal override void WritePayload(Stream stream)
    {
        stream.WriteByte(Value.Count == 0 ? (byte)0 : Value[0].Type);
        Span<byte> count = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(count, Value.Count);
        stream.Write(count);
        foreach (var tag in Value) tag.WritePayload(stream);
    }
}

public sealed class NbtDocument
{
    public TagCompound DocumentRoot { get; } = new();

    public void Save(Stream stream) => DocumentRoot.WriteNamed(stream);
}
