/*
 * Wraps a stream for exact-length reads, for reading an HTTP header block up to its blank line,
 * and for reading single LF-terminated lines. Every read goes one byte at a time, so no byte past
 * the requested data is taken from the stream.
 */
using System.Text;

namespace QuasaVex;

internal sealed class BytePipe
{
    private readonly Stream _stream;

    public BytePipe(Stream stream)
    {
        _stream = stream;
    }

    /// <summary>
    /// Loops because Read may return fewer bytes than asked for. A zero return means the peer
    /// closed, so it throws instead of returning a short array.
    /// </summary>
    public byte[] ReadExact(int count)
    {
        var data = new byte[count];
        var offset = 0;
        while (offset < count)
        {
            var read = _stream.Read(data, offset, count - offset);
            if (read <= 0)
                throw new IOException("соединение закрыто");
            offset += read;
        }
        return data;
    }

    public string ReadHeader()
    {
        var buffer = new List<byte>(256);
        while (true)
        {
            var next = ReadExact(1)[0];
            buffer.Add(next);
            var count = buffer.Count;
            // Stops at CR LF CR LF, which ends the header block, and the returned string keeps
            // those four bytes. The size check caps a header block that never ends.
            if (count >= 4 && buffer[count - 4] == 13 && buffer[count - 3] == 10 &&
                buffer[count - 2] == 13 && buffer[count - 1] == 10)
                return Encoding.Latin1.GetString(buffer.ToArray());
            if (count > 256 * 1024)
                throw new IOException("слишком большой ответ сервера");
        }
    }

    public string ReadLine()
    {
        var buffer = new List<byte>();
        while (true)
        {
            var next = ReadExact(1)[0];
            if (next == 10)
                break;
            // CR bytes are dropped anywhere in the line, not only before the LF.
            if (next != 13)
                buffer.Add(next);
        }
        return Encoding.Latin1.GetString(buffer.ToArray());
    }
}
