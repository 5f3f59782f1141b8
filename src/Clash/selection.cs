/*
 * Select succeeds with chance 1/1, then 1/2, then 1/3 across calls, so keeping the last candidate
 * that succeeded picks one uniformly. Reset restarts the count.
 */
using System;

namespace Clash
{
	public class Selection
	{
		public Selection()
		{
			_random = new Random();
			_factor = 1.0;
		}

		public Selection(int seed)
		{
			_random = new Random(seed);
			_factor = 1.0;
		}

		public Selection(System.Random random)
		{
			_random = random != null ? random : new Random();
			_factor = 1.0;
		}

		public void Reset(int factor = 1)
		{
			_factor = factor;
		}

		public bool Select()
		{
			if (_random.NextDouble() < 1.0 / _factor++)
				return true;
			return false;
		}

		private System.Random _random;
		private double _factor;
	}
}
