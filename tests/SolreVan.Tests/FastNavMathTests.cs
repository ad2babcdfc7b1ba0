/*
 * Tests for FastNavMath, which turns latitude and longitude in radians into metre offsets from a
 * reference point, back again, and gives range, bearing and offset geometry between a from point
 * and a to point. D converts degrees to radians through SolreVan.Math.D2R. The tests call
 * SetReference before asking for offsets, and set both points before asking for range or bearing.
 */
using SolreVan;
using Xunit;

namespace Tests
{
	public class FastNavMathTests
	{
		static double D(double degrees) { return degrees * SolreVan.Math.D2R; }

		[Fact]
		public void OffsetsInMetresFromTheReference()
		{
			FastNavMath nav = new FastNavMath();
			nav.SetReference(D(0), D(0));
			NavPoint p = nav.GetXYOffsetMeters(D(0.001), D(0.001));
			// At the equator, 0.001° of latitude is about 110.57 m and 0.001° of longitude about
			// 111.32 m.
			Assert.Equal(110.57, p.y, 1);
			Assert.Equal(111.32, p.x, 1);
			Assert.Equal(D(0.001), nav.GetLatitude(p.y), 12);
			Assert.Equal(D(0.001), nav.GetLongitude(p.x), 12);

			// A degree of longitude shrinks with the cosine of the latitude.
			nav.SetReference(D(60), D(0));
			// At 60° a degree of longitude is about half of its equatorial length.
			Assert.Equal(55.8, nav.GetXOffsetMeters(D(0.001)), 1);
		}

		[Fact]
		public void RangeAndBearingBetweenTwoPoints()
		{
			FastNavMath nav = new FastNavMath();
			nav.SetReference(D(48), D(11));
			nav.SetFromPoint(D(48), D(11));
			nav.SetToPoint(D(48), D(11.001));
			// At 48° north, 0.001° of longitude is about 74.6 m. Due east is a bearing of 90°, and
			// the return bearing is the opposite, 270°.
			Assert.Equal(74.6, nav.GetRange(), 1);
			Assert.Equal(D(90), nav.GetBearing(), 6);
			Assert.Equal(D(270), nav.GetReturnBearing(), 6);

			nav.SetToPoint(D(47.999), D(11));
			Assert.Equal(D(180), nav.GetBearing(), 6);
			// 0.001° of latitude south gives a bearing of 180° and about 111.2 m.
			Assert.Equal(111.2, nav.GetRange(), 1);
		}

		[Fact]
		public void OffsetPointAndAngle()
		{
			FastNavMath nav = new FastNavMath();
			NavPoint from = new NavPoint(), to = new NavPoint(), off = new NavPoint();
			to.y = 100;
			// These points are set directly in metres: from (0,0), to (0,100), offset (10,50).
			nav.SetFromPoint(from);
			nav.SetToPoint(to);
			off.x = 10;
			off.y = 50;
			// The angle to the return bearing (south) is -150 degrees: it folds to 30, rearward.
			nav.SetOffsetPoint(off, D(30));
			Assert.Equal(D(30), nav.GetOffsetAngle(), 9);
			Assert.False(nav.forwardFlag);
			// The offset point lies 10 m to the side of the line and 50 m along it.
			Assert.Equal(10, nav.GetOffsetRange(), 9);
			Assert.Equal(50, nav.GetAlongTrackRange(), 9);

			// 190° folds to 10° ahead of the track, and the side range changes sign to -10.
			nav.SetOffsetPoint(off, D(190));
			Assert.Equal(D(10), nav.GetOffsetAngle(), 9);
			Assert.True(nav.forwardFlag);
			Assert.Equal(-10, nav.GetOffsetRange(), 9);

			// Both ends of the line move 4 m toward the offset point, which is on the positive x
			// side, so both x values become 4.
			nav.OffsetFromToLineTowardOffsetPoint(4);
			Assert.Equal(4, nav.fromPoint.x, 9);
			Assert.Equal(4, nav.toPoint.x, 9);
			// Moving the to point 100 m along bearing 0 takes it from (4,100) to (4,200), so the
			// range from (4,0) is 200.
			nav.OffsetToPoint(100, D(0));
			Assert.Equal(200, nav.GetRange(), 9);
		}
	}
}
