/*
 * Holds a geographic position as a parameter and encodes it in two ways: absolutely, as shifted
 * and scaled unsigned integers, or as a change from an earlier value written through
 * ParameterFloat. Two static helpers compute the great-circle distance and bearing between two
 * points, and a destination from a start point, distance and bearing. They use short aliases for
 * the Math functions.
 */
using System;
using System.Linq;
using System.IO;

namespace rallavio.aip
{
  public class ParameterLocation : Parameter
  {
    #region Public

    public double Longitude { get; set; }
    public double Latitude { get; set; }

    public override object[] DataRow { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    #endregion

    public override void write(BinaryWriter writer_)
    {
      // Longitude is shifted by 180 and scaled by 10^7, and latitude by 90 and 10^6, so both are
      // non-negative before the cast. For example, 24.5 becomes 204.5 × 10^7 = 2,045,000,000 and
      // -33.9 becomes 56.1 × 10^6 = 56,100,000; any further fraction is truncated.
      stream.writePacked(writer_.BaseStream, (ulong)((Longitude + 180) * 10000000));
      stream.writePacked(writer_.BaseStream, (ulong)((Latitude + 90) * 1000000));
    }

    public override void read(BinaryReader reader_)
    {
      // Reverses write with the same shifts and scales, so precision is 10^-7 of a unit for
      // longitude and 10^-6 for latitude.
      Longitude = stream.readPacked(reader_.BaseStream) / 10000000.0 - 180;
      Latitude = stream.readPacked(reader_.BaseStream) / 1000000.0 - 90;
    }

    public override Parameter writeDiff(BinaryWriter writer_, Parameter prmPrev_, Parameter prmPrevErr_)
    {
      ParameterLocation res = null;

      // The change test uses prmPrev_, while the written deltas use prmPrevErr_; a null result
      // means nothing was written.
      double  dLatDiff    = Latitude  - ((ParameterLocation)prmPrev_).Latitude,
              dLongDiff   = Longitude - ((ParameterLocation)prmPrev_).Longitude;

      if (dLatDiff != 0 || dLongDiff != 0)
      {
        res = new ParameterLocation { Type = Type };

        dLatDiff  = Latitude  - ((ParameterLocation)prmPrevErr_).Latitude;
        dLongDiff = Longitude - ((ParameterLocation)prmPrevErr_).Longitude;

        // in readDiff's order; the result is what the decoder rebuilds
        res.Latitude  = ((ParameterLocation)prmPrevErr_).Latitude  + ParameterFloat.writeFloat(writer_, dLatDiff);
        res.Longitude = ((ParameterLocation)prmPrevErr_).Longitude + ParameterFloat.writeFloat(writer_, dLongDiff);
      }

      return res;
    }

    public override Parameter readDiff(BinaryReader reader_)
    {
      // The object initializer runs in text order, so the latitude delta is read before the
      // longitude delta, matching writeDiff. The deltas are added to this instance, which must
      // hold the previous value.
      return new ParameterLocation 
                    {
                      Type      = Type,
                      Latitude  = Latitude  + ParameterFloat.readFloat(reader_),
                      Longitude = Longitude + ParameterFloat.readFloat(reader_)
                    };
    }

    public override Parameter clone()
    {
      return 
        new ParameterLocation { Type = Type, Latitude = Latitude, Longitude = Longitude };
    }

    public override string ToString()
    {
      return String.Format("Location: Lat={0}, Lon={1}", Latitude, Longitude);
    }

    public override bool Equals(object obj)
    {
      ParameterLocation loc = obj as ParameterLocation;
      // Compares the coordinates only; Type is not part of equality.
      return loc != null && loc.Latitude.Equals(Latitude) && loc.Longitude.Equals(Longitude);
    }

    /// <summary>
    /// Calculates the distance between two points on Earth
    /// </summary>
    /// <param name="fdLat1_">First point latitude</param>
    /// <param name="fdLat2_">Second point latitude</param>
    /// <param name="fdLon1_">First point longitude</param>
    /// <param name="fdLon2_">Second point longitude</param>
    /// <param name="fdDistance_">Distance between points</param>
    /// <param name="fdBearing_">Bearing</param>
    public static void calcDistance(double  fdLat1_, double  fdLat2_, double  fdLon1_, double  fdLon2_,
                                    out double fdDistance_, out double fdBearing_)
    {
      // Uses the spherical law of cosines. The Math functions take radians, so every angle here is
      // in radians, and the distance comes out in the units of R. Note the argument order: both
      // latitudes first, then both longitudes.
      fdDistance_ = R * acos(sin(fdLat1_) * sin(fdLat2_) + cos(fdLat1_) * cos(fdLat2_) * cos(fdLon1_ - fdLon2_));
      // The bearing uses the difference of Mercator-projected latitudes, ln(tan(lat/2 + π/4)), as
      // a rhumb-line bearing does; atan2 returns it in radians between -π and π.
      double d1   = ln(tan(fdLat2_ / 2.0 + Math.PI / 4.0) / tan(fdLat1_ / 2.0 + Math.PI / 4.0)), 
             dLon = fdLon2_ - fdLon1_;
      fdBearing_  = atan2(dLon, d1);
    }

    /// <summary>
    /// Calculate point from given distance along bearing
    /// </summary>
    /// <param name="fdLat_">Latitude</param>
    /// <param name="fdLon_">Longitude</param>
    /// <param name="fdDistance_">Distance from point</param>
    /// <param name="fdBearing_">Bearing</param>
    /// <param name="fdLatDst_">Destination latitude</param>
    /// <param name="fdLonDst_">Destination longitude</param>
    public static void calcDestination(double fdLat_, double fdLon_, double fdDistance_, double fdBearing_, 
                                       out double fdLatDst_, out double fdLonDst_)
    {   
      double distance = fdDistance_;
      double bearing  = fdBearing_;
        
      // Distance / R is the angular distance in radians. The destination latitude is computed
      // first because the longitude formula needs it.
      fdLatDst_       = asin(sin(fdLat_) * cos(distance / R) + cos(fdLat_) * sin(distance / R) * cos(bearing));
      fdLonDst_       = fdLon_ + atan2(sin(bearing) * sin(distance / R) * cos(fdLat_), cos(distance / R) - sin(fdLat_) * sin(fdLatDst_));   
    }
        
    #region Misc

    /// <summary>
    /// These aliases let the formulas above read like the usual mathematical notation.
    /// </summary>
    static Func<double, double> sin   = Math.Sin;
    static Func<double, double> asin  = Math.Asin;
    static Func<double, double> cos   = Math.Cos;
    static Func<double, double> acos  = Math.Acos;
    static Func<double, double> tan   = Math.Tan;
    static Func<double, double> abs   = Math.Abs;
    static Func<double, double> ln    = Math.Log;
    static Func<double,double,double> atan2 = Math.Atan2;

    #endregion
    const double π = Math.PI;
    const double R = 6372795.477598;
  }
}
