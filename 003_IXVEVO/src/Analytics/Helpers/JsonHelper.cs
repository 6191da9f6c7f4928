using System.Linq;
using System.Text;

namespace IXVEVO.Analytics.Helpers
{
    internal class JsonHelper
    {
        public static string Escape(string s)
        {
            if (s == null || s.Length == 0)
            {
                return "";
            }

            char c = '\0';
            int len = s.Length;
            StringBuilder sb = new StringBuilder(len + 4);
            int i;

            for (i = 0; i < len; i += 1)
            {
                c = s[i];
                switch (c)
                {
                    case '\\':
                    case '"':
                        sb.Append('\\');
                        sb.Append(c);
                        break;
                    case '\b':
                        sb.Append("\\b");
                        break;
                    case '\t':
                        sb.Append("\\t");
                        break;
                    case '\n':
                        sb.Append("\\n");
                        break;
                    case '\f':
                        sb.Append("\\f");
                        break;
                    case '\r':
                        sb.Append("\\r");
                        break;
                    default:
                        if (c < ' ')
                        {
                            string t = "000" + ((int)c).ToString("X");
                            sb.Append("\\u" + t.Substring(t.Length - 4));
                        }
                        else
                        {
                            // Characters from space upward, including non-ASCII ones, are copied
                            // unchanged.
                            sb.Append(c);
                        }

                        break;
                }
            }

            return sb.ToString();
        }
    }
}
