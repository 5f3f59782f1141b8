/*
 * Reports whether a string is empty or holds only whitespace.
 */
namespace Clash
{
	public static class Misc
	{
		public static bool IsWhiteSpace(string str)
		{
			for (int idx = 0; idx < str.Length; ++idx) {
				if (!char.IsWhiteSpace(str[idx]))
					return false;
			}
			return true;
		}
	}
}
