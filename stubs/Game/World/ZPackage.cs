// Stands in for the game's ZPackage (plain stand-in, not the real thing): a binary buffer written and read in order.
using System.IO;

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_stream = new MemoryStream();
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public void Write(string data)
    {
        m_writer.Write(data ?? "");
    }

    public string ReadString()
    {
        return m_reader.ReadString();
    }

    public void SetPos(int pos)
    {
        m_stream.Position = pos;
    }

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }
}
