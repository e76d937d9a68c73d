// Stand-in for the DSLCommon library: a multipart/form-data body parser.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace DSLCommon
{
    public class MyContent
    {
        public string FileName { get; set; }
        public byte[] Data { get; set; }
        public string StringData { get; set; }
    }

    /// <summary>
    /// Splits a multipart body on the boundary that its first line holds. Every part goes to
    /// MyContents; Filename/FileContents are those of the first part that names a file (or of the
    /// first part when none does).
    /// </summary>
    public class MultipartParser
    {
        public bool Success { get; private set; }
        public List<MyContent> MyContents { get; } = new List<MyContent>();
        public string Filename { get; private set; }
        public byte[] FileContents { get; private set; }

        public MultipartParser(Stream stream)
        {
            byte[] body;
            using (MemoryStream ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                body = ms.ToArray();
            }
            int lineEnd = indexOf(body, new byte[] { 10 }, 0);
            if (lineEnd <= 0)
            {
                return;
            }
            string boundary = Encoding.UTF8.GetString(body, 0, lineEnd).TrimEnd('\r');
            byte[] delimiter = Encoding.UTF8.GetBytes("\r\n" + boundary);
            byte[] headerEnd = Encoding.UTF8.GetBytes("\r\n\r\n");
            // The first part's headers start right after the boundary line.
            int start = lineEnd + 1;
            while (start < body.Length)
            {
                int headersEnd = indexOf(body, headerEnd, start);
                int end = indexOf(body, delimiter, start);
                if (headersEnd < 0 || end < 0 || headersEnd > end)
                {
                    break;
                }
                string headers = Encoding.UTF8.GetString(body, start, headersEnd - start);
                int dataStart = headersEnd + headerEnd.Length;
                byte[] data = new byte[end - dataStart];
                Array.Copy(body, dataStart, data, 0, data.Length);
                Match name = Regex.Match(headers, "filename=\"([^\"]*)\"", RegexOptions.IgnoreCase);
                MyContent content = new MyContent
                {
                    FileName = name.Success ? name.Groups[1].Value : null,
                    Data = data,
                    StringData = Encoding.UTF8.GetString(data)
                };
                MyContents.Add(content);
                if (FileContents == null || (Filename == null && content.FileName != null))
                {
                    Filename = content.FileName;
                    FileContents = content.Data;
                }
                // Skip the delimiter and the line end after it; "--" after it closes the body.
                start = end + delimiter.Length;
                if (start + 1 < body.Length && body[start] == '-' && body[start + 1] == '-')
                {
                    break;
                }
                start = indexOf(body, new byte[] { 10 }, start) + 1;
                if (start == 0)
                {
                    break;
                }
            }
            Success = MyContents.Count > 0;
        }

        private static int indexOf(byte[] data, byte[] pattern, int start)
        {
            for (int i = start; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                {
                    j++;
                }
                if (j == pattern.Length)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
