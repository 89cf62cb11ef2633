// Stand-in for the absent pfs library (LannolorSePfsGlobalBase of LANNOLOR.SetupEditorEx.Data):
// reads and writes the pfs text syntax, that is sections "[Name]" ... "EndSect  // Name",
// "key = value, value" lines, strings in single quotes, file names between bars, "//" comments and
// true/false.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace LANNOLOR.SetupEditorEx.Data
{
    /// <summary>
    /// Base of a pfs file: Load parses a file and hands its target section to ReadData, Save writes
    /// the target section with what WriteData writes.
    /// </summary>
    public abstract class LannolorSePfsGlobalBase
    {
        /// <summary>
        /// A section (Values is null) or a keyword line (Values holds its parameters as written).
        /// </summary>
        private sealed class PfsNode
        {
            public string Name;
            public List<string> Values;
            public List<PfsNode> Children = new List<PfsNode>();
            public IntPtr Handle;
        }

        private readonly List<PfsNode> sections = new List<PfsNode>();
        private Stack<PfsNode> writing;
        private string folder;

        /// <summary>
        /// Name of the top-level section that Load reads and Save writes.
        /// </summary>
        public string TargetName { get; set; }

        /// <summary>
        /// Writes the TargetName section, filled by WriteData, to the file.
        /// </summary>
        public void Save(string file)
        {
            sections.Clear();
            PfsNode root = NewSection(TargetName);
            writing = new Stack<PfsNode>();
            writing.Push(root);
            WriteData(root.Handle);
            if (writing.Count != 1)
            {
                throw new InvalidOperationException(string.Format("pfs section [{0}] was not ended.", writing.Peek().Name));
            }
            writing = null;
            StringBuilder text = new StringBuilder();
            Format(text, root, string.Empty);
            File.WriteAllText(file, text.ToString());
        }

        /// <summary>
        /// Parses the file and calls ReadData with the handle of its top-level TargetName section.
        /// </summary>
        public void Load(string file)
        {
            string path = Path.GetFullPath(file);
            folder = Path.GetDirectoryName(path);
            sections.Clear();
            List<PfsNode> top = new List<PfsNode>();
            Stack<PfsNode> open = new Stack<PfsNode>();
            string[] lines = File.ReadAllLines(path);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                int comment = IndexOutside(line, "//", 0);
                line = (comment >= 0 ? line.Substring(0, comment) : line).Trim();
                int equals = line.IndexOf('=');
                if (line.Length == 0)
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    PfsNode section = NewSection(line.Substring(1, line.Length - 2).Trim());
                    (open.Count == 0 ? top : open.Peek().Children).Add(section);
                    open.Push(section);
                }
                else if (line == "EndSect" && open.Count > 0)
                {
                    open.Pop();
                }
                else if (equals > 0 && open.Count > 0)
                {
                    open.Peek().Children.Add(new PfsNode { Name = line.Substring(0, equals).Trim(), Values = Split(line.Substring(equals + 1)) });
                }
                else
                {
                    throw new InvalidDataException(string.Format("{0}, line {1}: cannot read '{2}'.", path, i + 1, lines[i].Trim()));
                }
            }
            if (open.Count > 0)
            {
                throw new InvalidDataException(string.Format("{0}: section [{1}] has no EndSect.", path, open.Peek().Name));
            }
            PfsNode target = top.Find(s => s.Name == TargetName);
            if (target == null)
            {
                throw new InvalidDataException(string.Format("{0}: no section [{1}].", path, TargetName));
            }
            ReadData(target.Handle);
        }

        /// <summary>
        /// Writes the derived class's data; the base writes nothing.
        /// </summary>
        protected virtual void WriteData(IntPtr pfsHandle)
        {
        }

        /// <summary>
        /// Reads the derived class's data from the target section; the base reads nothing.
        /// </summary>
        protected virtual void ReadData(IntPtr pfsHandle)
        {
        }

        /// <summary>
        /// Opens a subsection where writing stands; the handle is not used (writing has one place).
        /// </summary>
        protected void PfsAddSection(IntPtr pfsHandle, string name)
        {
            PfsNode section = NewSection(name);
            writing.Peek().Children.Add(section);
            writing.Push(section);
        }

        /// <summary>
        /// Closes the innermost open subsection.
        /// </summary>
        protected void PfsEndSection(IntPtr pfsHandle)
        {
            if (writing.Count < 2)
            {
                throw new InvalidOperationException("PfsEndSection without an open pfs section.");
            }
            writing.Pop();
        }

        /// <summary>
        /// Writes "key = |name|".
        /// </summary>
        protected void PfsWriteFilename(IntPtr pfsHandle, string key, string name)
        {
            AddKeyword(key, "|" + name + "|");
        }

        /// <summary>
        /// Writes "key = value".
        /// </summary>
        protected void PfsWriteKeyword(IntPtr pfsHandle, string key, int value)
        {
            AddKeyword(key, value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Writes "key = value" (round-trippable).
        /// </summary>
        protected void PfsWriteKeyword(IntPtr pfsHandle, string key, float value)
        {
            AddKeyword(key, value.ToString("R", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Writes "key = 'value'".
        /// </summary>
        protected void PfsWriteKeyword(IntPtr pfsHandle, string key, string value)
        {
            AddKeyword(key, "'" + value + "'");
        }

        /// <summary>
        /// Writes "key = value" (round-trippable).
        /// </summary>
        protected void PfsWriteKeyword(IntPtr pfsHandle, string key, double value)
        {
            AddKeyword(key, value.ToString("R", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Writes "key = v1, v2, v3".
        /// </summary>
        protected void PfsWriteKeyword(IntPtr pfsHandle, string key, int v1, int v2, int v3)
        {
            AddKeyword(key, v1.ToString(CultureInfo.InvariantCulture), v2.ToString(CultureInfo.InvariantCulture), v3.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Writes "key = v1, v2, v3" (round-trippable).
        /// </summary>
        protected void PfsWriteKeyword(IntPtr pfsHandle, string key, float v1, float v2, float v3)
        {
            AddKeyword(key, v1.ToString("R", CultureInfo.InvariantCulture), v2.ToString("R", CultureInfo.InvariantCulture), v3.ToString("R", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Handle of the n-th (1-based) subsection of that name; IntPtr.Zero when absent.
        /// </summary>
        protected IntPtr PfsGetSection(IntPtr pfsHandle, string name, int n)
        {
            PfsNode section = Find(pfsHandle);
            if (section != null)
            {
                foreach (PfsNode child in section.Children)
                {
                    if (child.Values == null && child.Name == name && --n == 0)
                    {
                        return child.Handle;
                    }
                }
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Parameter p of the k-th occurrence of the key (both 1-based) as Int32, double, bool or
        /// string; the fallback when the section, key or parameter is absent.
        /// </summary>
        protected T PfsReadParam<T>(IntPtr pfsHandle, string key, int k, int p, T fallback)
        {
            string token = ReadToken(pfsHandle, key, k, p);
            if (token == null)
            {
                return fallback;
            }
            string value = Unquote(token);
            object result = null;
            if (typeof(T) == typeof(string))
            {
                result = value;
            }
            else if (typeof(T) == typeof(int) && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int integer))
            {
                result = integer;
            }
            else if (typeof(T) == typeof(double) && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
            {
                result = number;
            }
            else if (typeof(T) == typeof(bool) && bool.TryParse(value, out bool flag))
            {
                result = flag;
            }
            if (result == null)
            {
                throw new InvalidDataException(string.Format("pfs key {0}: cannot read {1} as {2}.", key, token, typeof(T).Name));
            }
            return (T)result;
        }

        /// <summary>
        /// File name in parameter p of the k-th occurrence of the key, without its bars and made
        /// absolute against the pfs file's folder; the fallback when absent.
        /// </summary>
        protected string PfsReadFilename(IntPtr pfsHandle, string key, int k, int p, string fallback)
        {
            string token = ReadToken(pfsHandle, key, k, p);
            if (token == null)
            {
                return fallback;
            }
            string name = Unquote(token);
            return name.Length == 0 ? name : Path.GetFullPath(name, folder);
        }

        private PfsNode NewSection(string name)
        {
            PfsNode section = new PfsNode { Name = name };
            sections.Add(section);
            section.Handle = new IntPtr(sections.Count);
            return section;
        }

        private PfsNode Find(IntPtr handle)
        {
            long index = handle.ToInt64();
            return index >= 1 && index <= sections.Count ? sections[(int)index - 1] : null;
        }

        private void AddKeyword(string key, params string[] values)
        {
            writing.Peek().Children.Add(new PfsNode { Name = key, Values = new List<string>(values) });
        }

        private string ReadToken(IntPtr handle, string key, int k, int p)
        {
            PfsNode section = Find(handle);
            if (section != null)
            {
                foreach (PfsNode child in section.Children)
                {
                    if (child.Values != null && child.Name == key && --k == 0)
                    {
                        return p >= 1 && p <= child.Values.Count && child.Values[p - 1].Length > 0 ? child.Values[p - 1] : null;
                    }
                }
            }
            return null;
        }

        private static void Format(StringBuilder text, PfsNode section, string indent)
        {
            string inner = indent + "   ";
            text.Append(indent).Append('[').Append(section.Name).AppendLine("]");
            foreach (PfsNode child in section.Children)
            {
                if (child.Values == null)
                {
                    Format(text, child, inner);
                }
                else
                {
                    text.Append(inner).Append(child.Name).Append(" = ").AppendLine(string.Join(", ", child.Values));
                }
            }
            text.Append(indent).Append("EndSect  // ").AppendLine(section.Name);
        }

        /// <summary>
        /// The parameters of a keyword line, split at commas outside quotes and bars.
        /// </summary>
        private static List<string> Split(string text)
        {
            List<string> values = new List<string>();
            if (text.Trim().Length == 0)
            {
                return values;
            }
            int start = 0;
            for (int comma; (comma = IndexOutside(text, ",", start)) >= 0; start = comma + 1)
            {
                values.Add(text.Substring(start, comma - start).Trim());
            }
            values.Add(text.Substring(start).Trim());
            return values;
        }

        /// <summary>
        /// First index of what at or after start that is outside single quotes and bars; -1 if none.
        /// </summary>
        private static int IndexOutside(string text, string what, int start)
        {
            char open = '\0';
            for (int i = start; i < text.Length; i++)
            {
                if (open != '\0')
                {
                    if (text[i] == open)
                    {
                        open = '\0';
                    }
                }
                else if (text[i] == '\'' || text[i] == '|')
                {
                    open = text[i];
                }
                else if (string.CompareOrdinal(text, i, what, 0, what.Length) == 0)
                {
                    return i;
                }
            }
            return -1;
        }

        private static string Unquote(string token)
        {
            bool quoted = token.Length >= 2 && (token[0] == '\'' || token[0] == '|') && token[token.Length - 1] == token[0];
            return quoted ? token.Substring(1, token.Length - 2) : token;
        }
    }
}
