/*
 * Strips plain spaces and non-breaking spaces from a string but keeps every other character,
 * including tabs. For example, "61 23 45 67" becomes "61234567".
 */
using System.Linq;
using System.Text;

namespace DorvaRa.Core.Extensions
{
    public static class StringExtensions
    {
        public static string DeleteSpaces(this string value)
        {
            var stb = new StringBuilder();

            foreach (char sch in value)
            {
                switch (sch)
                {
                    case ' ':
                    case '\xA0': // неразрывный пробел
                    continue;
                }

                stb.Append(sch);
            }

            return stb.ToString();
        }
    }
}
