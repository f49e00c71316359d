/*
 * Reads enum member metadata through reflection and builds the union of a [Flags] enum's values.
 * findDescription and GetEnumAttribute find the member whose name equals the value's ToString(),
 * read an attribute from it and keep the result in per-type static concurrent dictionaries, so
 * repeated calls for the same value skip reflection.
 */
using System;
using System.Linq;

namespace rallavio {
    public static class @enum {
        #region Static Methods

        /// <summary>
        /// Returns the DescriptionAttribute text of the enum member named by the value, or the
        /// value's ToString() if there is none. When the cache lookup yields null, the member is
        /// resolved by reflection and the result is cached per value, fallback included.
        /// </summary>
        public static string findDescription<T>( this T tValue_ ) where T : struct, IConvertible {
            string sRes;

            sRes = EnumDescriptions<T>._dicDesc.tryGetValue( tValue_ );
            if ( sRes == null ) {
                var fEn = tValue_.GetType();
                // A value that matches no single member finds no member here and takes the
                // ToString() fallback, such as combined flags whose ToString() is "A, B".
                var fMI = fEn.GetMember( tValue_.ToString() );
                if ( fMI != null && fMI.Length > 0 ) {
                    object [] afAttribs = fMI [0].GetCustomAttributes( typeof( System.ComponentModel.DescriptionAttribute ), false );
                    if ( afAttribs != null && afAttribs.Length > 0 )
                        sRes = ( (System.ComponentModel.DescriptionAttribute) afAttribs [0] ).Description;
                }
                if ( sRes == null )
                    sRes = tValue_.ToString();
                EnumDescriptions<T>._dicDesc [tValue_] = sRes;
            }
            return sRes;
        }

        /// <summary>
        /// Being generic, this class holds a separate cache for each enum type T.
        /// </summary>
        private static class EnumDescriptions<T> where T : struct, IConvertible {
            public static System.Collections.Concurrent.ConcurrentDictionary<T, string> _dicDesc =
                new System.Collections.Concurrent.ConcurrentDictionary<T, string>();
        }

        /// <summary>
        /// Выдать атрибут данного значения перечисления
        /// </summary>
        public static TA GetEnumAttribute<TE, TA>( this TE en_ ) {
            TA             oAttrib = default( TA );

            // Two-level cache: one inner dictionary per enum value, keyed by the attribute type
            // asked for.
            if ( !EnumAttributes<TE>.Dic.ContainsKey( en_ ) )
                EnumAttributes<TE>.Dic.TryAdd(
                    en_, new System.Collections.Concurrent.ConcurrentDictionary<Type, object>() );

            var dicByType = EnumAttributes<TE>.Dic [en_];

            if ( !dicByType.ContainsKey( typeof( TA ) ) ) {
                System.Reflection.MemberInfo [] fMI = en_.GetType().GetMember( en_.ToString() );
                if ( fMI != null && fMI.Length > 0 ) {
                    object [] afAttrib = fMI [0].GetCustomAttributes( typeof( TA ), false );
                    if ( afAttrib != null && afAttrib.Length > 0 )
                        oAttrib = (TA) afAttrib [0];
                    // default(TA) is stored too, so an absent attribute is remembered and later
                    // calls skip reflection.
                    EnumAttributes<TE>.Dic [en_].TryAdd( typeof( TA ), oAttrib );
                }
            } else
                oAttrib = (TA) dicByType [typeof( TA )];
            return oAttrib;
        }

        private static class EnumAttributes<T> {
            public static System.Collections.Concurrent.ConcurrentDictionary<T, System.Collections.Concurrent.ConcurrentDictionary<Type, object>> Dic =
                new System.Collections.Concurrent.ConcurrentDictionary<T, System.Collections.Concurrent.ConcurrentDictionary<Type, object>>();
        }

        /// <summary>
        /// For enums marked [Flags], ORs every defined value as Int64 into one value, e.g. A = 1, B
        /// = 2, C = 4 gives 7; any other type gets default(T).
        /// </summary>
        public static T AllFlags<T>() where T : IConvertible {
            if ( typeof( T ).IsEnum &&
                typeof( T ).GetCustomAttributes( typeof( FlagsAttribute ), false ).Any() )
                return (T) Enum.ToObject(
                    typeof( T ),
                    Enum.GetValues( typeof( T ) )
                        .Cast<T>()
                        .Aggregate( (long) 0, ( seq, next ) => seq | next.ToInt64( System.Globalization.CultureInfo.InvariantCulture ) ) );
            else {
                return default( T );
            }
        }
        #endregion
    }
}
