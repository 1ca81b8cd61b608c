/*
 * Decodes an HTTP response whose body uses chunked transfer encoding. The constructor skips the
 * header up to the first blank line, then repeatedly reads a hex chunk size and that many bytes,
 * adding the bytes to Block and their UTF-8 text to the running text, until a zero-size chunk.
 * That text is then kept in RawText, split into non-empty lines in Lines, and joined without
 * separators into Stream. A structural error sets ParseError and returns early, leaving Block
 * partly filled and the text fields null. TruncateForLog escapes text for single-line log output.
 */
using System;
using System.Collections.Generic;
using System.Text;





namespace TViewService {
    public class TViewTV2Tokenizer {

        public List<string> Lines;
        public string Stream;
        public string RawText;
        public string ParseError { get; private set; }
        public bool HasError => ParseError != null;

        public byte[] Block = new byte[0];

        /// <summary>
        /// Reachable only from inside the class; outside code must build a tokenizer from bytes.
        /// </summary>
        private TViewTV2Tokenizer() {; }

        public TViewTV2Tokenizer(byte[] byteStream) {
            if (byteStream == null || byteStream.Length < 4) {
                ParseError = "Tokenizer error: input null or too short";
                return;
            }

            int cursor = 0;
            bool bDone = false;
            bool bHeaderFound = false;

            // Finds the first CRLF CRLF; cursor then points at the first body byte.
            for (; cursor + 3 < byteStream.Length; cursor++) {
                if (byteStream[cursor] == (byte)'\r' && byteStream[cursor + 1] == (byte)'\n' &&
                    byteStream[cursor + 2] == (byte)'\r' && byteStream[cursor + 3] == (byte)'\n') {
                    bHeaderFound = true;
                    cursor += 4;
                    break;
                }
            }

            if (!bHeaderFound) {
                ParseError = "Tokenizer error: no HTTP header terminator found";
                return;
            }

            string data = null;
            var utf8 = System.Text.Encoding.UTF8.GetDecoder();   // carries a character split across chunks

            // Each pass needs at least two bytes left. Running out of input without a zero-size
            // chunk ends the loop without an error.
            while (!bDone && (cursor + 2) <= byteStream.Length) {
                // Skips the CRLF that ends the previous chunk's data, along with any extra blank
                // lines.
                while ((cursor + 2) <= byteStream.Length && (byteStream[cursor] == (byte)'\r' && byteStream[cursor + 1] == (byte)'\n')) {
                    cursor += 2;
                }

                int blockLength = 0;


                // Builds the size from hex digits until the current byte is CR or the next byte is
                // LF. For example, "1a" gives 1*16 + 10 = 26. Any other byte, such as a ';' before
                // a chunk extension, is a format error.
                while ((cursor + 2) <= byteStream.Length && byteStream[cursor] != (byte)'\r' && byteStream[cursor + 1] != (byte)'\n') {
                    blockLength *= 16;
                    if (byteStream[cursor] >= (byte)'0' && byteStream[cursor] <= (byte)'9') {
                        blockLength += byteStream[cursor] - (byte)'0';
                    } else if (byteStream[cursor] >= (byte)'a' && byteStream[cursor] <= (byte)'f') {
                        blockLength += byteStream[cursor] - (byte)'a' + 10;
                    } else if (byteStream[cursor] >= (byte)'A' && byteStream[cursor] <= (byte)'F') {
                        blockLength += byteStream[cursor] - (byte)'A' + 10;
                    } else {
                        ParseError = String.Format("Tokenizer error: format error expected token length at {0} in {1}", cursor, System.Text.Encoding.UTF8.GetString(byteStream, 0, byteStream.Length));
                        return;
                    }

                    cursor++;
                }

                // Steps past the CRLF that ends the size line, so cursor is at the chunk's first
                // data byte.
                cursor += 2;
                if (blockLength == 0)
                    bDone = true;
                else {
                    // Rejects a size that claims more bytes than remain, so the copy below stays
                    // within the input.
                    if (cursor + blockLength > byteStream.Length) {
                        ParseError = $"Tokenizer error: chunk size {blockLength} exceeds remaining data at offset {cursor}";
                        return;
                    }
                    byte[] blockBit = new byte[blockLength];
                    System.Array.Copy(byteStream, cursor, blockBit, 0, blockLength);

                    int blockOffset = Block.Length;
                    // Block grows by one resize per chunk and holds the raw body bytes in arrival
                    // order.
                    System.Array.Resize(ref Block, blockOffset + blockLength);

                    System.Array.Copy(blockBit, 0, Block, blockOffset, blockLength);

                    // The shared decoder keeps any incomplete trailing bytes, so a multibyte
                    // character split across two chunks comes out whole with the next chunk rather
                    // than as two replacement characters.
                    char[] chars = new char[utf8.GetCharCount(blockBit, 0, blockLength)];
                    data += new string(chars, 0, utf8.GetChars(blockBit, 0, blockLength, chars, 0));

                    cursor += blockLength;
                }

            }
            // Stays null when no chunk had data; RawText, Lines and Stream then remain null, and
            // ParseError stays null too.
            if (data != null) {
                RawText = data;   // A copy of the data
                data = data.Replace("\r\n", "\n");  // Make the following code a little simpler
                Lines = new List<string>(data.Split("\n".ToCharArray()));
                // Blank lines are dropped, so a line's index in Lines does not match its position
                // in RawText.
                Lines.RemoveAll(s => s == "");
                Stream = String.Join("", Lines);
            }

        }


        /// <summary>
        /// Sanitize a raw device stream before it is copied into a downstream
        /// logger. A hostile or noisy device can include CR/LF bytes that would
        /// forge additional log lines. Keep printable characters as-is, escape
        /// control characters and truncate the result to maxChars.
        /// </summary>
        public static string TruncateForLog(string payload, int maxChars = 4000) {
            // Null and empty payloads get distinct markers, so the log shows which case occurred.
            if (payload == null) {
                return "<null>";
            }
            if (payload.Length == 0) {
                return "<empty>";
            }

            // The limit counts input characters, so escaping can make the output longer than
            // maxChars. A 5000-character payload keeps its first 4000 characters and then gets
            // "... [truncated, 5000 chars total]".
            int limit = Math.Min(payload.Length, maxChars);
            var sb = new StringBuilder(limit + 32);
            for (int i = 0; i < limit; i++) {
                char c = payload[i];
                if (c == '\r') {
                    sb.Append("\\r");
                } else if (c == '\n') {
                    sb.Append("\\n");
                } else if (c == '\t') {
                    sb.Append("\\t");
                } else if (c < 0x20 || c == 0x7f) {
                    sb.Append($"\\x{(int)c:X2}");
                } else {
                    sb.Append(c);
                }
            }

            if (payload.Length > limit) {
                sb.Append($"... [truncated, {payload.Length} chars total]");
            }

            return sb.ToString();
        }
    }
}
