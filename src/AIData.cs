/// <summary>
/// Holds nine fixed integer tuning values. The constructor assigns them and read-only properties
/// expose them, so every instance carries the same numbers and nothing in the class changes them
/// afterwards.
/// </summary>
public class AIData
{
	/// <summary>
	/// Changing a threshold means editing this list, because there is no setter and no other
	/// constructor.
	/// </summary>
	public AIData()
	{
		_low_safety = 3;
		_high_safety = 8;
		_trigger = 10;
		_fallback = 5;
		_min_digging = 5;
		_low_digging = 10;
		_high_digging = 20;
		_rail_danger = 10;
		_disrupted_fallback = 50;
	}

	public int LowSafety { get { return _low_safety; } }
	public int HighSafety { get { return _high_safety; } }
	public int Trigger { get { return _trigger; } }
	public int Fallback { get { return _fallback; } }
	public int MinDigging { get { return _min_digging; } }
	public int LowDigging { get { return _low_digging; } }
	public int HighDigging { get { return _high_digging; } }
	public int RailDanger { get { return _rail_danger; } }
	public int DisruptedFallback { get { return _disrupted_fallback; } }

	private int _low_safety;
	private int _high_safety;
	private int _trigger;
	private int _fallback;
	private int _min_digging;
	private int _low_digging;
	private int _high_digging;
	private int _rail_danger;
	private int _disrupted_fallback;
}
