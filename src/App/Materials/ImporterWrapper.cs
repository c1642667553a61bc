using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Valsafen;

namespace App.Materials
{
    /// <summary>
    /// A forward-only stream over a data source: each read downloads the next range. A short range marks the end.
    /// </summary>
    internal class ImporterWrapper : Stream
    {
        private readonly IDataSource dataSource;
        private long position;
        private bool ended;

        public ImporterWrapper(IDataSource dataSource)
        {
            this.dataSource = dataSource;
        }

        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            // A zero count returns 0 without a request.
            if (ended || count == 0)
                return 0;

            byte[] data = await dataSource.DownloadRange(position, count, cancellationToken);
            // A longer reply is cut to count, so the caller's buffer is not overrun.
            int read = Math.Min(data.Length, count);
            // A shorter reply means the source ran out; every later read returns 0 without
            // downloading.
            ended = read < count;
            Buffer.BlockCopy(data, 0, buffer, offset, read);
            position += read;
            return read;
        }

        // Reads complete on the main thread, so a blocking read there would never return.
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        /// <summary>
        /// Position only advances by reads; the ranges must be taken in order.
        /// </summary>
        public override long Position { get => position; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
