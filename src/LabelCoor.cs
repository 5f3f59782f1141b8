using System.IO;
using Clash;

/// <summary>
/// Map position for a label. The pair (-1, -1) marks an unset position.
/// </summary>
public class LabelCoor {
  private double          _x;
  private double          _y;

  /* Constructors */

  /* Default (-1, -1) constructor indicates invalidity */

  public LabelCoor(double x = -1, double y = -1) {
    _x = x;
    _y = y;
  }

  /* Getters and setters */

  public double X {
    get {
      return _x;
    }

    set {
      _x = value;
    }
  }

  public double Y {
    get {
      return _y;
    }

    set {
      _y = value;
    }
  }

  /* Report validity */

  public bool IsValid() {
    // Invalid if either coordinate is exactly -1; other negative values still count as valid.
    return _x!=-1 && _y!=-1;
  }

  /* Local member functions for owning classes to call */

  public bool Read(TextReader istr) {
    // On failure _x or _y may already be overwritten, so the object can be left half-read.
    if (!StreamIO.Read(istr, out _x)) return false;
    if (!StreamIO.Read(istr, out _y)) return false;

    return true;
  }

  /// <summary>
  /// Writes the two numbers separated by a space, without a newline; the caller adds separators.
  /// </summary>
  public void Write(TextWriter ostr) {
    ostr.Write(_x);
    ostr.Write(' ');
    ostr.Write(_y);
  }
}
