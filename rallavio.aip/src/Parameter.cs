/*
 * Defines the abstract parameter base and the extension helpers that pull typed values out of a
 * dictionary keyed by ParameterType. Each ParameterType becomes an instance of the class named by
 * the ParameterAttribute on its enum member. Each subclass maps itself to a six-value row (id,
 * bigint, nvarchar, float, datetime, reference) through DataRow; makeParametersTable packs these
 * rows into a SqlParameter, and readParametersRow fills them back. The static constructor builds
 * the type-to-class map before any lookup. Locations are held in radians, and getCoordinate checks
 * their range, converts them to degrees and adds speed, course and time from sibling parameters.
 */
using rallavio;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Device.Location;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;

namespace rallavio.aip
{
	/// <summary>
	/// Just one parameter
	/// </summary>
	public abstract class Parameter {

		/// <summary>
		/// Class of this parameter's type
		/// </summary>
		private static Dictionary<ParameterType, Type> _dicParamTypeClasses;

		/// <summary>
		/// Get data row value
		/// </summary>
		public abstract object[] DataRow { get; set; }

		/// <summary>
		/// Parameter type
		/// </summary>
		public ParameterType Type { get; set; }

		public abstract void write(BinaryWriter writer_); 
		public abstract void read(BinaryReader reader_);
		
		public abstract Parameter writeDiff(BinaryWriter writer_, Parameter prmPrev_, Parameter prmPrevErr_);
		public abstract Parameter readDiff(BinaryReader reader_);
		public abstract Parameter clone();

		/// <summary>
		/// Convert sequence of parameters into DataTable - take attributes from objects themselves
		/// </summary>
		/// <param name="sParamName_"></param>
		/// <param name="arParams_"></param>
		/// <returns></returns>
		public static SqlParameter makeParametersTable(string sParamName_, params Parameter[] arParams_)
		{
			// The column order must match each subclass's DataRow array, since rows are added by
			// position.
			DataTable table = new DataTable("TableOfParamValues");
			table.Columns.Add("parameter_id", typeof(short));
			table.Columns.Add("value_bigint", typeof(long));
			table.Columns.Add("value_nvarchar", typeof(string));
			table.Columns.Add("value_float", typeof(double));
			table.Columns.Add("value_datetime", typeof(DateTime));
			table.Columns.Add("value_reference", typeof(int));

			// Null entries are skipped, so the table may have fewer rows than arguments; an empty
			// or all-null list gives an empty table.
			foreach (var param in arParams_.Where(p => p != null))
			{
				table.Rows.Add(param.DataRow);

			}

			// The DataTable is passed as the value, which SqlClient sends as a table-valued
			// parameter.
			return new SqlParameter(sParamName_, table);

		}

		/// <summary>
		/// Lazy: rows are converted only as the caller enumerates, and skip_ is handed to each row.
		/// </summary>
		public static IEnumerable<Parameter> readParametersTable (DataTable table_, int skip_ = 0) {
			foreach (DataRow r in table_.Rows) {
				yield return readParametersRow (r, skip_);
			}
		}

		public static Parameter readParametersRow(DataRow row_, int skip_ = 0) {
			// Column skip_ holds the type id and must be a boxed short for this cast; the columns
			// before it are dropped so the subclass sees its usual layout, e.g. with skip_ = 1 the
			// row [x, 3, 42, ...] gives type 3 and DataRow [3, 42, ...].
			Parameter prm = createInstance((ParameterType)(short)row_[skip_]);
			prm.DataRow = row_.ItemArray.Skip(skip_).ToArray();
			return prm;
		}

		public static Type getTypeClass (ParameterType type_) {
			return _dicParamTypeClasses.tryGetValue(type_);
		}

		/// <summary>
		/// The class comes from the ParameterAttribute on the enum member; a type with no class
		/// gives null.
		/// </summary>
		public static Parameter createInstance(ParameterType type_) {
			Type hClass = _dicParamTypeClasses.tryGetValue(type_);
			// Activator needs a public parameterless constructor; the as cast gives null if the
			// bound class does not derive from Parameter.
			Parameter prm = hClass == null ? null : Activator.CreateInstance(hClass) as Parameter;
			if (prm != null)
				prm.Type = type_;
			return prm;
		}

		/// <summary>
		/// Initialize dictionary of classes
		/// </summary>
		static Parameter() {

			// get list of all types
			var typParam = typeof(ParameterType);

			// iterate thru all of them
			_dicParamTypeClasses = Enum.GetValues(typParam).Cast<ParameterType>().ToDictionary(
				t => t, 
				t => {

					// get attribute for given type
					// it has bound class
					var mi = typParam.GetMember(t.ToString());
					// GetMember finds the enum field by name; only the first match and its first
					// ParameterAttribute are used.
					var attrs = mi.isNullOrEmpty() ? null : mi[0].GetCustomAttributes(typeof(ParameterAttribute), false);
					var attr = attrs.isNullOrEmpty() ? null : attrs[0] as ParameterAttribute;
					return attr == null ? null : attr.Class;
				}
			);

		}
	}

	/// <summary>
	/// Implementation of various parameters
	/// </summary>
	public static class ParameterEx {

		/// <summary>
		/// Shared lookup for the value-type getters: a parameter of another class than TP gives
		/// null rather than an exception.
		/// </summary>
		private static Nullable<TV> getValue<TP, TV> (this IDictionary<ParameterType, Parameter> dic_, ParameterType pt_, Func<TP, TV> val_) where TP : class where TV : struct {
			var prm = dic_.tryGetValue(pt_) as TP;
			return prm == null ? (Nullable<TV>)null : val_(prm);

		}

		/// <summary>
		/// Extract value of given type from dictionary
		/// </summary>
		public static Nullable<bool> getBoolean (this IDictionary<ParameterType, Parameter> dic_, ParameterType pt_) {
			return dic_.getValue<ParameterBoolean, bool>(pt_, p => p.Value);
		}

		public static Nullable<int> getUnsigned (this IDictionary<ParameterType, Parameter> dic_, ParameterType pt_) {
			return dic_.getValue<ParameterUnsigned, int>(pt_, p => p.Value);
		}
		public static Nullable<int> getInteger(this IDictionary<ParameterType, Parameter> dic_, ParameterType pt_) {
			return dic_.getValue<ParameterInteger, int>(pt_, p => p.Value);
		}

		public static Nullable<long> getLong (this IDictionary<ParameterType, Parameter> dic_, ParameterType pt_) {
			return dic_.getValue<ParameterLong, long>(pt_, p => p.Value);
		}

		public static Nullable<DateTime> getDatetime (this IDictionary<ParameterType, Parameter> dic_, ParameterType pt_) {
			return dic_.getValue<ParameterDatetime, DateTime>(pt_, p => p.Value);
		}

		public static Nullable<double> getDouble (this IDictionary<ParameterType, Parameter> dic_, ParameterType pt_) {
			return dic_.getValue<ParameterFloat, double>(pt_, p => p.Value);
		}

		/// <summary>
		/// Reference-type counterpart of getValue: null when absent or not a ParameterText.
		/// </summary>
		public static string getString (this IDictionary<ParameterType, Parameter> dic_, ParameterType pt_) {
			var prm = dic_.tryGetValue(pt_);
			return (prm as ParameterText)?.Value;
		}

		public static ParameterLocation getLocation (this IDictionary<ParameterType, Parameter> dic_, ParameterType pt_) {
			var prm = dic_.tryGetValue(pt_);
			return prm as ParameterLocation;
		}

		/// <summary>
		/// Equals 180/π and converts the stored radians to degrees.
		/// </summary>
		private const double DegreesPerRadian = 57.29577951308232;
		private const double MaxLongitude = Math.PI;
		/// <summary>
		/// Bounds in radians: ±π for longitude and ±π/2 for latitude.
		/// </summary>
		private const double MaxLatitude = Math.PI / 2;

		/// <summary>
		/// A location at exactly (0, 0) counts as missing, as does one outside the radian bounds;
		/// getCoordinate uses the same test.
		/// </summary>
		public static bool hasCoordinate(this IDictionary<ParameterType, Parameter> dic_, ParameterType pt_)
		{
			// position from parameters
			var plc = dic_.tryGetValue(pt_) as ParameterLocation;
			return 
				plc != null && 
				(plc.Longitude != 0 || plc.Latitude != 0) &&
				Math.Abs(plc.Longitude) <= MaxLongitude && 
				Math.Abs(plc.Latitude) <= MaxLatitude;
		}

		public static GeoPosition<GeoCoordinate> getCoordinate(this IDictionary<ParameterType, Parameter> dic_, ParameterType pt_, DateTime? timeOverride_ = null, bool roundSpeed = true)
		{
			// position from parameters
			ParameterLocation plc = dic_.tryGetValue(pt_) as ParameterLocation;
			if (
					(plc != null) &&
					(plc.Longitude != 0 || plc.Latitude != 0) &&
					Math.Abs(plc.Longitude) <= MaxLongitude && 
					Math.Abs(plc.Latitude) <= MaxLatitude
				) {

				// Example: a Latitude of 0.5 radians becomes about 28.65 degrees.
				GeoPosition<GeoCoordinate> geo = new GeoPosition<GeoCoordinate>{
					Location = new GeoCoordinate {
						Latitude = plc.Latitude * DegreesPerRadian,
						Longitude = plc.Longitude * DegreesPerRadian
					}
				};

				// Speed, course and time are only taken for the main Location type, from the
				// Speed, Direction and TimeLocation parameters of the same dictionary.
				if (pt_ == ParameterType.Location) {

					// get speed and direction
					double? fdSpeed = dic_.getDouble(ParameterType.Speed);
					// Math.Round rounds halves to even by default, so 2.5 becomes 2 and 3.5
					// becomes 4.
					if (fdSpeed != null)
						geo.Location.Speed = roundSpeed ? Math.Round(fdSpeed.Value) : fdSpeed.Value;

					double? fdDirection = dic_.getDouble(ParameterType.Direction);
					// A direction outside 0..360 leaves Course unset.
					if (fdDirection != null && fdDirection.Value >= 0 && fdDirection.Value <= 360)
						geo.Location.Course = fdDirection.Value;

					// time
					DateTime? dtc = dic_.getDatetime(ParameterType.TimeLocation);
					if (dtc != null)
						geo.Timestamp = dtc.Value;
				}

				// timestamp overrided
				if ((geo.Timestamp == DateTimeOffset.MinValue) && (timeOverride_ != null))
					geo.Timestamp = timeOverride_.Value;

            	// timeOverride_ only applies while Timestamp is still DateTimeOffset.MinValue,
            	// that is, when no TimeLocation was found or pt_ is not Location.
            	return geo;
			}
			// Null when the parameter is missing, not a location, at (0, 0) or out of range.
			return null;
		}

	}
}
