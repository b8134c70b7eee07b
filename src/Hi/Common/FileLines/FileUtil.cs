using System.Text;

namespace Hi.Common.FileLines
{
    public static class FileUtil
    {
        /// <summary>
        /// Encoding that reads the file and writes it back byte for byte: the one of its byte-order mark,
        /// else UTF-8 if the bytes are valid UTF-8, else Latin-1.
        /// </summary>
        public static Encoding DetectRoundTripEncoding(string path)
        {
            using var stream = File.OpenRead(path);
            var head = new byte[4];
            int n = stream.ReadAtLeast(head, 4, false);
            foreach (var e in new Encoding[] { new UTF8Encoding(true), new UTF32Encoding(false, true), Encoding.Unicode, Encoding.BigEndianUnicode })
            {
                if (head.AsSpan(0, n).StartsWith(e.GetPreamble())) return e;
            }
            stream.Position = 0;
            var decoder = new UTF8Encoding(false, true).GetDecoder();
            var buffer = new byte[1 << 16];
            var chars = new char[buffer.Length + 1];
            try
            {
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    decoder.GetChars(buffer, 0, read, chars, 0, false);
                decoder.GetChars(buffer, 0, 0, chars, 0, true);
                return new UTF8Encoding(false);
            }
            catch (DecoderFallbackException)
            {
                return Encoding.Latin1;
            }
        }

        /// <summary>Creates the file, and its directory, if it does not exist.</summary>
        public static void CreateWithDirectoryIfNotExisted(string path)
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            if (!File.Exists(path)) File.Create(path).Dispose();
        }
    }
}
