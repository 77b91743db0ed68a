/*
 * Builds a normalized rectangle from two corner points in any order.
 */
using System.Drawing;namespace ScreenLingo;
static class Geometry{
public static Rectangle Selection(Point a,Point b)=>Rectangle.FromLTRB(Math.Min(a.X,b.X),Math.Min(a.Y,b.Y),Math.Max(a.X,b.X),Math.Max(a.Y,b.Y));}
