using System;

namespace SolreVan
{
	/// <summary>
	/// C# Port of FastNavMath.cpp
	/// </summary>
	public class FastNavMath
	{
		#region Public Variables
			public double latitudeFactor;   // conversion factors for degrees to meters
			public double longitudeFactor;  // for instance, latitude(degrees) * latitudeFactor to get meters

			// reference lat-lon
			public double refLatitude;
			public double refLongitude;

			// coordinates in meters
			public NavPoint fromPoint;
			public NavPoint toPoint;

			// range components
			public NavPoint rangeXY;

			// unity vector components
			public NavPoint unityVector;

			// 2D range
			public double   rangeD;

			// bearing
			public double   bearing;

			// flags
			public bool   rangeDValid;
			public bool   rangeXYValid;
			public bool   bearingValid;
			public bool   unityVectorValid;
			public bool   referenceSet;

			// extra stuff
			public NavPoint  offsetPoint;     // a third point
			public double   offsetDirection;  // direction to go of the third point
			public double   offsetRange;      // offset range of the third point from the fromPoint to toPoint line
			public double   offsetAngle;      // angle between ownship trail (from to to) and offsetValue (range is positive)
			public bool   forwardFlag;       // true offset angle of less than 90 deg
			public bool   offsetRangeValid;
			public bool   offsetAngleValid;
		#endregion

		#region Public Functions

		// constructor
		public FastNavMath()
		{
			latitudeFactor = 0;
			longitudeFactor = 0;
			refLatitude = 0;
			refLongitude = 0;

			fromPoint.x = 0;
			fromPoint.y = 0;
			toPoint.x = 0;
			toPoint.y = 0;

			rangeXY.x = 0;
			rangeXY.y = 0;
			rangeD = 0;

			unityVector.x = 0;
			unityVector.y = 0;

			ClearDataFlags();
			referenceSet = false;
		}

		// destructor
		~FastNavMath()
		{
		}

		// must use this function to set reference point first
		public void SetReference(LatLon position)
		{
			SetReference(position.latitude, position.longitude);
		}
		public void SetReference(double latitude, double longitude)
		{
			double temp1;
			double temp2;
			double temp3;
			double temp4;
			double temp5;
			double temp6;
			double temp7;
			double temp7b;
			// Square of the ellipsoid's first eccentricity; together with the 6378137 m equatorial
			// radius this builds metres-per-radian factors at the reference latitude.
			double esquared = Units.SQUARE_OF_ECCENTRICITY;
			double onemesquared = 1.0 - esquared;

			// must calculate world equatorial and polar radius
			temp1 = System.Math.Cos(latitude);
			temp2 = temp1 * temp1;
			temp3 = 1.0f - temp2;
			temp4 = 1.0f - esquared * temp3;
			temp5 = System.Math.Sqrt(temp4);
			temp6 = esquared / temp4;
			temp7 = temp6 * temp2 - 1;
			temp7b = onemesquared * (temp6 * temp3 + 1);
			temp7 = System.Math.Sqrt(temp7b * temp7b * temp2 + temp7 * temp7 * temp3);
			latitudeFactor = temp7 * Units.EQUATORIAL_RADIUS / temp5;
			// Longitude scale shrinks with cos(latitude), so near the poles longitudeFactor
			// approaches 0 and GetLongitude divides by it.
			longitudeFactor = temp1 * Units.EQUATORIAL_RADIUS / temp5;
			refLatitude = latitude;
			refLongitude = longitude;
			referenceSet = true;
			}

		// returns X coordinate of input lat-lon
		public double GetXOffsetMeters(double longitude)
		{
			// Flat projection around the reference; error grows with distance from it, and
			// SetReference must be called first or factors are 0.
			return ((longitude-refLongitude)*longitudeFactor);
		}

		// returns Y coordinate of input lat-lon
		public double GetYOffsetMeters(double latitude)
		{
			return ((latitude-refLatitude)*latitudeFactor);
		}

		// returns X,Y coordinate of input lat-lon
		public NavPoint GetXYOffsetMeters(LatLon position)
		{
			return GetXYOffsetMeters(position.latitude, position.longitude);
		}
		public NavPoint GetXYOffsetMeters(double latitude, double longitude)
		{
			NavPoint returnValue;
			returnValue.x = GetXOffsetMeters(longitude);
			returnValue.y = GetYOffsetMeters(latitude);
			return(returnValue);
		}

		// store fromPoint
		public void SetFromPoint(NavPoint aPoint)
		{
			fromPoint.x = aPoint.x;
			fromPoint.y = aPoint.y;
			// Any point change drops every cached result, including offset values.
			ClearDataFlags();
		}
		public void SetFromPoint(LatLon position)
		{
			SetFromPoint(position.latitude, position.longitude);
		}
		public void SetFromPoint(double latitude, double longitude)
		{
			NavPoint apoint;
			apoint.x = GetXOffsetMeters(longitude);
			apoint.y = GetYOffsetMeters(latitude);
			SetFromPoint(apoint);
		}

		// store toPoint
		public void SetToPoint(NavPoint aPoint)
		{
			toPoint.x = aPoint.x;
			toPoint.y = aPoint.y;
			ClearDataFlags();
		}
		public void SetToPoint(LatLon position)
		{
			SetToPoint(position.latitude, position.longitude);
		}
		public void SetToPoint(double latitude, double longitude)
		{
			NavPoint apoint;
			apoint.x = GetXOffsetMeters(longitude);
			apoint.y = GetYOffsetMeters(latitude);
			SetToPoint(apoint);
		}

		// return 2D range
		public double GetRange()
		{
			// do this if not valid
			if (rangeDValid == false)
			{
				if (rangeXYValid == false)
					UpdateXYRange();
				// Cached until a point moves; GetRange, bearing and unit vector all share rangeXY.
				rangeD = System.Math.Sqrt(Square(rangeXY.x) + Square(rangeXY.y));
				rangeDValid = true;
			}
			return(rangeD);
		}


		// Return Bearing From ToPoint to FromPoint (for interception)
		public double GetReturnBearing()
		{
			// do this if not valid
			if (bearingValid == false)
			{
				if (rangeXYValid == false)
					UpdateXYRange();

				// rangeXY points from toPoint to fromPoint, so this is the bearing back toward
				// fromPoint, clockwise from north (x east, y north).
				bearing = QuadArcTan(rangeXY.x,rangeXY.y);

				// put in range 0 to 2pi
				bearing = AngleAdjust0To2Pi(bearing);

				bearingValid = true;
			}
			return(bearing);
		}

		// return X component of range
		public double GetX()
		{
			if (rangeXYValid == false)
				UpdateXYRange();
			return(rangeXY.x);
		}

		// return Y component of range
		public double GetY()
		{
			if (rangeXYValid == false)
				UpdateXYRange();
			return(rangeXY.y);
		}

		// return X,Y components of range
		public NavPoint GetXY()
		{
			NavPoint returnValue;
			returnValue.x = GetX();
			returnValue.y = GetY();
			return(returnValue);
		}

		// store offset point
		public void SetOffsetPoint(NavPoint aPoint, double direction)
		{
			offsetPoint.x = aPoint.x;
			offsetPoint.y = aPoint.y;
			offsetDirection = direction;
			ClearOffsetDataFlags();
		}
		public void SetOffsetPoint(double latitude, double longitude, double direction)
		{
			NavPoint apoint;
			apoint.x = GetXOffsetMeters(longitude);
			apoint.y = GetYOffsetMeters(latitude);
			SetOffsetPoint(apoint, direction);
		}

		// return along track range
		public double GetAlongTrackRange()
		{
			if (unityVectorValid == false)
				UpdateUnityVector();
			// note: expression must be done in this order for 64-bit floats
			double returnValue = (offsetPoint.x - toPoint.x)*unityVector.x + (offsetPoint.y - toPoint.y)*unityVector.y;
			return(returnValue);
		}

		// return offset range for offsetPoint
		// difference between included angle and offSet angle determines left/right
		public double GetOffsetRange()
		{
			if (offsetRangeValid==false)
			{
				if (unityVectorValid==false)
					UpdateUnityVector();
				// Cross product with the unit vector gives the signed perpendicular distance from
				// the track line.
				offsetRange = (offsetPoint.x-fromPoint.x)*unityVector.y - (offsetPoint.y-fromPoint.y)*unityVector.x;
				offsetRangeValid = true;
				if (offsetAngleValid==false)
					GetOffsetAngle();
				// A rearward offset direction flips the sign so left/right stays consistent with
				// the folded angle.
				if (forwardFlag==false)
				    offsetRange = -offsetRange;
			}
			return (offsetRange);
		}
		
		// return offset angle for offsetPoint
		// difference between included angle and offSet angle determines left/right
		public double GetOffsetAngle()
		{
			if(offsetAngleValid == false)
			{
				if (bearingValid==false)
					GetReturnBearing();
				offsetAngle = AngleAdjustPlusMinusPi(offsetDirection - bearing);
				forwardFlag = true; // initialize to true in case finalAngle is +-90
				// Folds the angle into -90..+90 degrees; forwardFlag records whether folding
				// happened.
				if(offsetAngle < -90 * Math.D2R)
				{
					offsetAngle += 180 * Math.D2R;
					forwardFlag = false;
				}
				if(offsetAngle > 90 * Math.D2R)
				{
					offsetAngle -= 180 * Math.D2R;
					forwardFlag = false;
				}
				offsetAngleValid = true;
			}
			return offsetAngle;
		}

		// updates range XY
		public void UpdateXYRange()
		{
			rangeXY.x = fromPoint.x - toPoint.x;
			rangeXY.y = fromPoint.y - toPoint.y;
			rangeXYValid = true;
		}

		// updates unity vector components
		public void UpdateUnityVector()
		{
			if (rangeXYValid == false)
				UpdateXYRange();
			// this also updates rangeD
			if (rangeDValid == false)
				GetRange();
			// Coincident points give a zero unit vector, so track offsets become 0 rather than
			// dividing by zero.
			if(rangeD > 0.0f)
			{
				unityVector.x = rangeXY.x/rangeD;
				unityVector.y = rangeXY.y/rangeD;
			}
			else
			{
				unityVector.x = 0;
				unityVector.y = 0;
			}
			unityVectorValid = true;
		}

		// clear invalid data flags
		public void ClearDataFlags()
		{
			rangeDValid = false;
			rangeXYValid = false;
			bearingValid = false;
			unityVectorValid = false;
			ClearOffsetDataFlags();
		}

		public void ClearOffsetDataFlags()
		{
			offsetRangeValid = false;
			offsetAngleValid = false;
		}

		// Support functions ////////////////////////////////////////

		// offset fromPoint using input range and bearing
		public void OffsetFromPoint(double range, double bearing)
		{
			double xOffsetMeters = System.Math.Sin(bearing) * range;
			double yOffsetMeters = System.Math.Cos(bearing) * range;
			fromPoint.x += xOffsetMeters;
			fromPoint.y += yOffsetMeters;
			ClearDataFlags();
		}

		// offset toPoint using input range and bearing
		public void OffsetToPoint(double range, double bearing)
		{
			double xOffsetMeters = System.Math.Sin(bearing) * range;
			double yOffsetMeters = System.Math.Cos(bearing) * range;
			toPoint.x += xOffsetMeters;
			toPoint.y += yOffsetMeters;
			ClearDataFlags();
		}

		// returns latitude (radians) of input y
		public double GetLatitude(double yMeters)
		{
			double returnValue = yMeters / latitudeFactor + refLatitude;

			return(returnValue);
		}

		// returns longitude (radians) of input x
		public double GetLongitude(double xMeters)
		{
			double returnValue = xMeters / longitudeFactor + refLongitude;

			return(returnValue);
		}
		public void OffsetFromToLineTowardOffsetPoint(double range)
		{
			// Sign is set by which side of the line the offset point lies; the line moves toward
			// it.
			range = System.Math.Abs(range); // safety
			if (unityVectorValid==false)
				UpdateUnityVector();
			double crossProduct = (offsetPoint.x-fromPoint.x)*unityVector.y -
								(offsetPoint.y-fromPoint.y)*unityVector.x;
			if(crossProduct > 0)
				range = -range;
			// Perpendicular to the unit vector; both points shift equally, keeping the line's
			// direction and length.
			double xOffset = -unityVector.y * range;
			double yOffset = unityVector.x * range;
			fromPoint.x += xOffset;
			fromPoint.y += yOffset;
			toPoint.x += xOffset;
			toPoint.y += yOffset;
			ClearDataFlags();
		}
		#endregion
		#region Implementation
		private const double HALF_PI = System.Math.PI / 2;
		private const double PI      = System.Math.PI;
		private const double TWO_PI  = 2 * System.Math.PI;

		public static double Square(double value)
		{
			return(value * value);
		}

		// returns radians from 0 to 2pi
		public static double QuadArcTan(double xval, double yval)
		{
			double returnValue = 0.0;
			// Angles measured from +y: (1,0) gives pi/2, (0,-1) gives pi; results lie in -pi..pi
			// despite the method name.
			if (yval == 0)
			{
				if (xval == 0)
					return (0);  // this is a questionable case!!!
				else if (xval < 0)
					return (-HALF_PI);
				else
					return(HALF_PI);
			}

			if (xval == 0)
			{
				if (yval < 0)
					return(PI);
				else
					return(0);
			}
			if (xval > 0 && yval > 0)
				returnValue = System.Math.Atan(System.Math.Abs(xval)/System.Math.Abs(yval));
			if (xval < 0 && yval > 0)
				returnValue = -System.Math.Atan(System.Math.Abs(xval)/System.Math.Abs(yval));
			if (xval < 0 && yval < 0)
				returnValue = System.Math.Atan(System.Math.Abs(xval)/System.Math.Abs(yval)) -  PI;
			if (xval > 0 && yval < 0)
				returnValue = PI - System.Math.Atan(System.Math.Abs(xval)/System.Math.Abs(yval));
			
			if (System.Math.Abs(returnValue) > TWO_PI)
				return(0);

			return(returnValue);
		}

		public static double AngleAdjust0To2Pi(double angle)
		{
			// put in range 0 to 2pi
			while (angle > TWO_PI)
			{
				angle -= TWO_PI;
			}
			while (angle < 0)
			{
				angle += TWO_PI;
			}
			return(angle);
		}

		public static double AngleAdjustPlusMinusPi(double angle)
		{
			// put in range -pi to pi
			while (angle > PI)
			{
				angle -= TWO_PI;
			}
			while (angle < -PI)
			{
				angle += TWO_PI;
			}
			return(angle);
		}

		public double GetBearing()
		{
			// Forward bearing from fromPoint to toPoint: the return bearing turned by 180 degrees.
			double temp = GetReturnBearing() - PI;
			while (temp<0)
				temp += TWO_PI;
			return( temp);
		}
		#endregion
	}
}
