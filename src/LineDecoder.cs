using System;
using System.Text;

namespace Privobex.Ssh
{
    /// <summary>
    /// Turns a stream of bytes into lines, handing each on without its "\n" or "\r\n" line end. A
    /// character whose bytes are split between two writes is decoded whole.
    /// </summary>
    internal sealed class LineDecoder
    {
        private readonly Action<string> lineDecoded;
        private readonly Decoder decoder;
        private readonly StringBuilder line = new StringBuilder();

        public LineDecoder(Action<string> lineDecoded, Encoding encoding)
        {
            this.lineDecoded = lineDecoded;
            this.decoder = encoding.GetDecoder();
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            // The decoder keeps the bytes of an unfinished character until the next write.
            var chars = new char[this.decoder.GetCharCount(buffer, offset, count)];
            var charCount = this.decoder.GetChars(buffer, offset, count, chars, 0);

            for (var i = 0; i < charCount; i++)
            {
                if (chars[i] == '\n')
                {
                    if (this.line.Length > 0 && this.line[this.line.Length - 1] == '\r')
                        this.line.Length--;
                    this.lineDecoded(this.line.ToString());
                    this.line.Clear();
                }
                else
                {
                    this.line.Append(chars[i]);
                }
            }
        }

        /// <summary>
        /// Hands on a last line that has no line end.
        /// </summary>
        public void Flush()
        {
            if (this.line.Length > 0)
            {
                this.lineDecoded(this.line.ToString());
                this.line.Clear();
            }
        }
    }
}
