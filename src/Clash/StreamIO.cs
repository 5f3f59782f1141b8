/*
 * Reads whitespace-separated tokens from a TextReader and converts them to bool, int, uint,
 * double, string or char. Every typed Read except the char one goes through ReadBuild, which
 * collects the next token into one static StringBuilder shared by all calls, so each read replaces
 * the previous token. A Read returns false when input ends before a token starts.
 */
using System.Text;
using System.IO;
using System.Globalization;

namespace Clash
{
	public static class StreamIO
	{
		static public bool Read(TextReader istr, out bool value)
		{
			// Any token is accepted and read as an integer, where nonzero means true. A token that
			// fails to convert gives false, but the method still returns true.
			if (ReadBuild(istr)) {
				int tmp = 0;
				try {
					tmp = System.Convert.ToInt32(_builder.ToString());
				}
				catch {
				}
				value = tmp == 0 ? false : true;
				return true;
			}
			value = false;
			return false;
		}

		static public bool Read(TextReader istr, out int value)
		{
			if (ReadBuild(istr)) {
				// NumberStyles.Any with en-US lets tokens such as 1,000 or (5) parse, the latter
				// as -5. A failed parse still consumes the token.
				if (!int.TryParse(_builder.ToString(), NumberStyles.Any,
						CultureInfo.GetCultureInfo("en-US"), out value))
					return false;
				return true;
			}
			value = 0;
			return false;
		}

		static public bool Read(TextReader istr, out uint value)
		{
			if (ReadBuild(istr)) {
				if (!uint.TryParse(_builder.ToString(), NumberStyles.Any,
						CultureInfo.GetCultureInfo("en-US"), out value))
					return false;
				return true;
			}
			value = 0;
			return false;
		}

		static public bool Read(TextReader istr, out double value)
		{
			if (ReadBuild(istr)) {
				if (!double.TryParse(_builder.ToString(), NumberStyles.Any,
						CultureInfo.GetCultureInfo("en-US"), out value))
					return false;
				return true;
			}
			value = 0.0;
			return false;
		}

		static public bool Read(TextReader istr, out string value)
		{
			if (ReadBuild(istr)) {
				value = _builder.ToString();
				return true;
			}
			value = "";
			return false;
		}

		static public bool Read(TextReader istr, out char value)
		{
			int ich = istr.Peek();
			while (ich != -1 && char.IsWhiteSpace((char) ich)) {
				istr.Read();
				ich = istr.Peek();
			}
			ich = istr.Read();
			value = (char) ich;
			if (ich == -1)
				return false;
			return true;
		}

		static private bool ReadBuild(TextReader istr)
		{
			_builder.Clear();

			int ich = istr.Peek();
			while (ich != -1 && char.IsWhiteSpace((char) ich)) {
				istr.Read();
				ich = istr.Peek();
			}
			if (ich == -1)
				return false;
			do {
				ich = istr.Read();
				_builder.Append((char) ich);
				ich = istr.Peek();
			} while (ich != -1 && !char.IsWhiteSpace((char) ich));
			return true;
		}

		static private StringBuilder _builder = new StringBuilder();
	}
}
