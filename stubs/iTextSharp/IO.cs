// Stand-in for iText 5's iTextSharp.text.io: byte sources over a PDF file, read as a stream or
// copied out in ranges. The bytes come from iTextSharp.LGPLv2.Core's RandomAccessFileOrArray.
using iTextSharp.text.pdf;

namespace iTextSharp.text.io
{
    public interface IRandomAccessSource
    {
        long Length { get; }

        int Get(long position, byte[] bytes, int off, int len);
    }

    public class RandomAccessSourceFactory
    {
        public IRandomAccessSource CreateRanged(IRandomAccessSource source, long[] ranges)
        {
            return new RangedSource(source, ranges);
        }
    }

    public class RASInputStream : Stream
    {
        private readonly IRandomAccessSource source;
        private long position;

        public RASInputStream(IRandomAccessSource source)
        {
            this.source = source;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int read = source.Get(position, buffer, offset, count);
            position += read;
            return read;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => source.Length;
        public override long Position { get => position; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    public static class StreamUtil
    {
        public static void CopyBytes(IRandomAccessSource source, long start, long length, Stream outs)
        {
            byte[] buffer = new byte[8192];
            while (length > 0)
            {
                int read = source.Get(start, buffer, 0, (int)Math.Min(buffer.Length, length));
                if (read <= 0)
                    throw new EndOfStreamException();
                outs.Write(buffer, 0, read);
                start += read;
                length -= read;
            }
        }
    }

    internal class ArraySource : IRandomAccessSource
    {
        private readonly byte[] data;

        public ArraySource(byte[] data)
        {
            this.data = data;
        }

        public long Length => data.Length;

        public int Get(long position, byte[] bytes, int off, int len)
        {
            // Past the end this gives 0, where iText's array source gives -1. RASInputStream
            // passes that 0 on as .NET's end of stream.
            int count = (int)Math.Max(0, Math.Min(len, data.Length - position));
            Array.Copy(data, position, bytes, off, count);
            return count;
        }
    }

    internal class RangedSource : IRandomAccessSource
    {
        private readonly IRandomAccessSource source;
        private readonly long[] ranges;

        public RangedSource(IRandomAccessSource source, long[] ranges)
        {
            this.source = source;
            this.ranges = ranges;
        }

        public long Length
        {
            get
            {
                long length = 0;
                for (int i = 1; i < ranges.Length; i += 2)
                    length += ranges[i];
                return length;
            }
        }

        public int Get(long position, byte[] bytes, int off, int len)
        {
            // A read stops at the end of the range it starts in and can return fewer bytes than
            // asked, whereas iText's grouped source carries on into the next range. A position
            // past all ranges gives 0 here, not iText's -1.
            for (int i = 0; i + 1 < ranges.Length; i += 2)
            {
                if (position < ranges[i + 1])
                    return source.Get(ranges[i] + position, bytes, off, (int)Math.Min(len, ranges[i + 1] - position));
                position -= ranges[i + 1];
            }
            return 0;
        }
    }
}
