/*
 * Holds one map label: a coordinate, a size, an alignment, a type and its text. Read and Write use
 * a one-line text format, and each reads back what the other writes.
 */
using System;
using System.IO;
using Clash;

public class MapLabel {
  public const  int NumMapLabelSize      = 4;

  /* Constructors */

  public MapLabel() {
    // A new label has the invalid coordinate (-1, -1), size 0 and empty text.
    _hex       = new LabelCoor(-1, -1);
    _size      = 0;
    _alignment = AlignValue.LeftAlign;
    _type      = LabelType.PlainLabel;
    _value     = "";
  }

  public MapLabel(LabelCoor hex, int size, AlignValue alignment,
		  string value, LabelType type) {
    _hex       = hex;
    _size      = size;
    _alignment = alignment;
    _type      = type;
    _value     = value;
  }

  /* Getters and setters */

  public LabelCoor MapHex {
    get {
      return _hex;
    }

    set {
      _hex = value;
    }
  }

  public int Size {
    get {
      return _size;
    }
    
    set {
      _size = value;
    }
  }

  public AlignValue Alignment {
    get {
      return _alignment;
    }

    set {
      _alignment = value;
    }
  }

  public LabelType Type {
    get {
      return _type;
    }

    set {
      _type = value;
    }
  }

  public string Value {
    get {
      return _value;
    }

    set {
      _value = value;
    }
  }

  /* IO utility upcall functions */

  public bool Read(TextReader istr) {
    // Reads the coordinate, then size, alignment and type as integers. A failure returns false,
    // but the fields already read keep their new values.
    if(!_hex.Read(istr)) return false;
    int align, type;

    if(!StreamIO.Read(istr, out _size) ||
       !StreamIO.Read(istr, out align) ||
       !StreamIO.Read(istr, out type)) return false;

    // Skips the single separator that Write puts before the text, so the value is the rest of the
    // line with its inner spaces. For example, "... 2 0 1 Old Mill" gives size 2, alignment 0,
    // type 1 and value "Old Mill".
    istr.Read();

    _value     = istr.ReadLine();
    _alignment = (AlignValue) align;
    _type      = (LabelType) type;

    return true;
  }

  /// <summary>
  /// Writes the fields space-separated in the order Read expects and ends with a newline, so each
  /// label takes one line.
  /// </summary>
  public void Write(TextWriter ostr) {
    _hex.Write(ostr);
    ostr.Write(' ');
    ostr.Write(_size);
    ostr.Write(' ');
    ostr.Write((int) _alignment);
    ostr.Write(' ');
    ostr.Write((int) _type);
    ostr.Write(' ');
    ostr.WriteLine(_value);
  }

  /* Data members */

  private LabelCoor  _hex;
  private int        _size;
  private AlignValue _alignment;
  private LabelType  _type;
  private string     _value;
}
