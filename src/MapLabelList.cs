/*
 * Keeps map labels in order and finds the one nearest a point.
 */
using System.Collections.Generic;

public class MapLabelList : LinkedList<MapLabel> {
  /// <summary>
  /// Returns the zero-based position of the nearest label by squared distance, or -1 when the list
  /// is empty. Ties keep the earlier label.
  /// </summary>
  public int Closest(LabelCoor hex) {
    double best_dist = double.PositiveInfinity;
    int pos = 0;
    int best_match = -1;

    for (LinkedListNode<MapLabel> l = First; l != null; l = l.Next) {
      MapLabel label = l.Value;
      LabelCoor h = label.MapHex;

      double diffX = h.X - hex.X;
      double diffY = h.Y - hex.Y;
      double dist = diffX*diffX + diffY*diffY;

      if (dist < best_dist) {
	best_dist = dist;
	best_match = pos;
      }

      pos++;
    }

    return best_match;
  }
}
