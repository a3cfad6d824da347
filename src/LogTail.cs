using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SolvaRo.Setup
{
    sealed class LogTail
    {
        private readonly string _path;
        private long _pos;
        private string _partial = "";

        public LogTail(string path) { _path = path; }

        public IEnumerable<string> ReadNew()
        {
            string text;
            try
            {
                if (!File.Exists(_path)) return new string[0];
                using (var s = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    // A file replaced with a shorter one is read again from its start.
                    if (s.Length < _pos) { _pos = 0; _partial = ""; }
                    // Nothing new since the last read.
                    if (s.Length <= _pos) return new string[0];
                    s.Seek(_pos, SeekOrigin.Begin);
                    // Reads everything written since the last poll in one go. The position
                    // advances by the bytes actually read, so a short read is picked up next time.
                    var buf = new byte[s.Length - _pos];
                    var read = s.Read(buf, 0, buf.Length);
                    _pos += read;
                    text = Encoding.UTF8.GetString(buf, 0, read);
                }
            }
            catch { return new string[0]; }

            // Only whole lines are handed on, so one line can never straddle two polls.
            text = _partial + text;
            // Text after the last newline is held back until its line is complete.
            var cut = text.LastIndexOf('\n');
            if (cut < 0) { _partial = text; return new string[0]; }
            _partial = text.Substring(cut + 1);
            // Handles both \n and \r\n line endings.
            return text.Substring(0, cut).Split('\n').Select(l => l.TrimEnd('\r'));
        }
    }
}
