/*
 * Keeps a set of directions as the OR of their DirectionValue bits and stores the whole set as a
 * single character.
 */
using System.IO;

public class DirectionSet {
  int _value;

  public DirectionSet(int value=0) {
    _value = value;
  }

  public DirectionSet(DirectionValue dir_value) {
    _value = (int)dir_value;
  }

  public void Clear() {
    _value = 0;
  }

  public int Value {
    get { return _value; }
    set { _value = value; }
  }

  public bool IsEmpty() {
    return _value == 0;
  }

  public void Add(DirectionValue dir) {
    _value |= (int)dir;
  }

  public void Delete(DirectionValue dir) {
    _value &= ~(int)dir;
  }

  public bool Has(DirectionValue dir) {
    return (_value & (int)dir) != 0;
  }

  /// <summary>
  /// Members come in clockwise order from UpDir. Example: for {Up, Down}, idx 0 gives UpDir, 1
  /// gives DownDir and 2 gives NoDir.
  /// </summary>
  public DirectionValue Element(int idx) {
    int j = 0;
    for (DirectionValue dir = DirectionValue.UpDir; dir != DirectionValue.NoDir;
	 dir = Direction.Next(dir)) {
      if (Has(dir)) {
	if (j == idx) return dir;
	++j;
      }
    }
    return DirectionValue.NoDir;
  }

  public bool Read(TextReader istr) {
    int ch = istr.Read();
    if (ch == -1) {
      return false;
    }
    // The set's bits are the character code minus a space. Write adds the space back, so an empty
    // set is written as ' ' and value 5 as '%'.
    _value = ((ushort)ch) - ' ';
    return true;
  }

  public bool Write(TextWriter ostr) {
    char value = (char)(_value + ' ');
    ostr.Write(value);
    return true;
  }
}
