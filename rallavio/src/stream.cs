/*
 * Extends Stream with a compact binary format for primitives, strings, dates, decimals, GUIDs,
 * DataTable/DataSet and SqlParameter lists, where each write overload is paired with a read method
 * that must consume the same fields in the same order. Integers go through a variable-length
 * prefix code (writePacked/readPacked) on which length prefixes, counts and signed values build,
 * and strings and byte arrays carry such a length prefix. Composite writers emit a count, then a
 * null bitmap of one bit per item, then only the non-null values, while write(object) and
 * readObject dispatch on the runtime or declared type, optionally preceded by a type name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Xml.Linq;

namespace rallavio {
  public static class stream {
    /// <summary>
    /// UTF-8 is used for every string and char array on both sides; changing it would make data
    /// already written unreadable.
    /// </summary>
    private static System.Text.Encoding _enc = System.Text.Encoding.UTF8;
    /// <summary>
    /// Base for DateTime: values are stored as signed tick offsets from this UTC instant, so
    /// earlier dates give negative counts.
    /// </summary>
    private static readonly DateTime _dtZero = new DateTime(2000, 01, 01, 00, 00, 00, 00, DateTimeKind.Utc);

    /// <summary>
    /// Writes a prefix-coded unsigned integer: the count of leading 1 bits in the first byte equals
    /// the number of bytes that follow, the low bits of that byte hold the value's top bits, and
    /// the rest follows big-endian. Each extra byte adds 7 payload bits. For 300 (below 16384) the
    /// bytes are 0x81 (1 | 128) and 44.
    /// </summary>
    public static void writePacked(this Stream stream_, ulong ulValue_) {
      if (ulValue_ < 128) // 7
        stream_.WriteByte((byte)ulValue_);
      else
      if (ulValue_ < 16384) { // 14
        stream_.WriteByte((byte)((ulValue_ >> 8 & 255) | 128));
        stream_.WriteByte((byte)((ulValue_ >> 0) & 255) );
      }
      else
      if (ulValue_ < 2097152) { // 21
        stream_.WriteByte((byte)((ulValue_ >> 16 & 255) | 192));
        stream_.WriteByte((byte)((ulValue_ >> 8) & 255) );
        stream_.WriteByte((byte)((ulValue_ >> 0) & 255) );
      }
      else
      if (ulValue_ < 268435456) { // 28
        stream_.WriteByte((byte)((ulValue_ >> 24 & 255) | 224));
        stream_.WriteByte((byte)((ulValue_ >> 16) & 255));
        stream_.WriteByte((byte)((ulValue_ >> 8) & 255));
        stream_.WriteByte((byte)((ulValue_ >> 0) & 255));
      }
      else
      if (ulValue_ < 34359738368) { // 35
        stream_.WriteByte((byte)((ulValue_ >> 32 & 255) | 240) );
        stream_.WriteByte((byte)((ulValue_ >> 24) & 255));
        stream_.WriteByte((byte)((ulValue_ >> 16) & 255));
        stream_.WriteByte((byte)((ulValue_ >> 8) & 255));
        stream_.WriteByte((byte)((ulValue_ >> 0) & 255));
      }
      else
      if (ulValue_ < 4398046511104) { // 42
        stream_.WriteByte((byte)((ulValue_ >> 40 & 255) | 248));
        stream_.WriteByte((byte)((ulValue_ >> 32) & 255));
        stream_.WriteByte((byte)((ulValue_ >> 24) & 255));
        stream_.WriteByte((byte)((ulValue_ >> 16) & 255));
        stream_.WriteByte((byte)((ulValue_ >>  8) & 255));
        stream_.WriteByte((byte)((ulValue_ >>  0) & 255));
      }
      else
      if (ulValue_ < 562949953421312) { // 49
        stream_.WriteByte((byte)((ulValue_ >> 48 & 255) | 252));
        stream_.WriteByte((byte)((ulValue_ >> 40) & 255));
        stream_.WriteByte((byte)((ulValue_ >> 32) & 255));
        stream_.WriteByte((byte)((ulValue_ >> 24) & 255));
        stream_.WriteByte((byte)((ulValue_ >> 16) & 255));
        stream_.WriteByte((byte)((ulValue_ >>  8) & 255));
        stream_.WriteByte((byte)((ulValue_ >>  0) & 255));
      }
      else
      if (ulValue_ < 72057594037927936) { // 56
        stream_.WriteByte((byte)((ulValue_ >> 56 & 255) | 254));
        stream_.WriteByte((byte)((ulValue_ >> 48) & 255));
        stream_.WriteByte((byte)((ulValue_ >> 40) & 255));
        stream_.WriteByte((byte)((ulValue_ >> 32) & 255));
        stream_.WriteByte((byte)((ulValue_ >> 24) & 255));
        stream_.WriteByte((byte)((ulValue_ >> 16) & 255));
        stream_.WriteByte((byte)((ulValue_ >>  8) & 255));
        stream_.WriteByte((byte)((ulValue_ >>  0) & 255));
      }
      else {
        // Values of 2^56 and above get the marker byte 255 followed by all eight value bytes, nine
        // bytes in total.
        stream_.WriteByte(255);
        stream_.WriteByte((byte)((ulValue_ >> 56) & 255));
        stream_.WriteByte((byte)((ulValue_ >> 48) & 255));
        stream_.WriteByte((byte)((ulValue_ >> 40) & 255));
        stream_.WriteByte((byte)((ulValue_ >> 32) & 255));
        stream_.WriteByte((byte)((ulValue_ >> 24) & 255));
        stream_.WriteByte((byte)((ulValue_ >> 16) & 255));
        stream_.WriteByte((byte)((ulValue_ >>  8) & 255));
        stream_.WriteByte((byte)((ulValue_ >>  0) & 255));
      }
    }

    /// <summary>
    /// Читает упакованное целое число из потока данных
    /// </summary>
    /// <param name="stream_">поток данных</param>
    /// <returns>упакованное целое число</returns>
    public static ulong readPacked(this Stream stream_) {
      ulong   ulRes = 0;
      byte    bt = (byte)stream_.ReadByte();

      if ((bt & 128) == 0)
        ulRes = bt; // 7 bits
      else
      if ((bt & 64) == 0) { //14
        // C# evaluates operands left to right, so the byte read first lands in the higher
        // position, matching the writer's big-endian order.
        ulRes = ((bt & 127UL) << 8) + (ulong)stream_.ReadByte();
      }
      else
      if ((bt & 32) == 0) { // 21
        ulRes = ((bt & 63UL) << 16) + ((ulong)stream_.ReadByte() << 8) + (ulong)stream_.ReadByte();
      }
      else
      if ((bt & 16) == 0) { // 28
        ulRes = ((bt & 31UL) << 24) + ((ulong)stream_.ReadByte() << 16) + ((ulong)stream_.ReadByte() << 8) + (ulong)stream_.ReadByte();
      }
      else
      if ((bt & 8) == 0) { // 35
        ulRes = ((bt & 15UL) << 32) + ((ulong)stream_.ReadByte() << 24) + ((ulong)stream_.ReadByte() << 16) + ((ulong)stream_.ReadByte() << 8) + (ulong)stream_.ReadByte();
      }
      else
      if ((bt & 4) == 0) { // 42
        ulRes = ((bt & 7UL) << 40) + ((ulong)stream_.ReadByte() << 32) + ((ulong)stream_.ReadByte() << 24) + ((ulong)stream_.ReadByte() << 16) + ((ulong)stream_.ReadByte() << 8) + (ulong)stream_.ReadByte();
      }
      else
      if ((bt & 2) == 0) { // 49
        ulRes = ((bt & 3UL) << 48) + ((ulong)stream_.ReadByte() << 40) + ((ulong)stream_.ReadByte() << 32) + ((ulong)stream_.ReadByte() << 24) + ((ulong)stream_.ReadByte() << 16) + ((ulong)stream_.ReadByte() << 8) + (ulong)stream_.ReadByte();
      }
      else
      if ((bt & 1) == 0) { // 56
        ulRes = ((bt & 1UL) << 56) + ((ulong)stream_.ReadByte() << 48) + ((ulong)stream_.ReadByte() << 40) + ((ulong)stream_.ReadByte() << 32) + ((ulong)stream_.ReadByte() << 24) + ((ulong)stream_.ReadByte() << 16) + ((ulong)stream_.ReadByte() << 8) + (ulong)stream_.ReadByte();
      }
      else {
        // Marker 255: the first byte holds no value bits and the next eight bytes hold the full
        // 64-bit value.
        ulRes = ((ulong)stream_.ReadByte() << 56) + ((ulong)stream_.ReadByte() << 48) + ((ulong)stream_.ReadByte() << 40) + ((ulong)stream_.ReadByte() << 32) + ((ulong)stream_.ReadByte() << 24) + ((ulong)stream_.ReadByte() << 16) + ((ulong)stream_.ReadByte() << 8) + (ulong)stream_.ReadByte();
      }
      return ulRes;
    }

    /// <summary>
    /// Записывает целое число со знаком, упакую его не весь знаковый и чуть-чуть экономлю
    /// </summary>
    /// <param name="stream_">поток данных</param>
    /// <param name="lValue_">значение для записи</param>
    public static void writePackedSigned(this Stream stream_, long lValue_) {
      bool   bNegative = lValue_ < 0;
      // Stores the magnitude shifted left by one with the sign in the low bit, so small negative
      // numbers stay short: -3 becomes (3 << 1) | 1 = 7 and 3 becomes 6, one byte each.
      writePacked( stream_, (ulong)( ( bNegative ? -lValue_ : lValue_ ) << 1 | ( bNegative ? 1 : 0 ) ) );
    }

    /// <summary>
    /// Читает целое число со знаком
    /// </summary>
    /// <param name="stream_">поток данных</param>
    /// <returns>целое число со знаком</returns>
    public static long readPackedSigned(this Stream stream_) {
      var    lVal = readPacked( stream_ );
      // Undoes writePackedSigned: 7 has its low bit set, so the result is -(7 >> 1) = -3, while 6
      // gives 3.
      return (long)( ( lVal & 1UL ) != 0 ? (ulong)( -(long)( lVal >> 1 & long.MaxValue ) ) : ( lVal >> 1 & long.MaxValue ) );
    }

    /// <summary>
    /// Записывает байтовый массив
    /// </summary>
    /// <param name="stream_"></param>
    /// <param name="arbt_"></param>
    /// <param name="bWriteLengthPrefix_">записать перед массивом длину</param>
    public static void write(this Stream stream_, byte [] arbt_, bool bWriteLengthPrefix_ = true) {

      // With the prefix the reader can call readBytes() without a count; without it the reader
      // must know the exact length, as with GUIDs.
      if ( bWriteLengthPrefix_ )
        writePacked( stream_, (ulong)arbt_.Length );
      stream_.Write( arbt_, 0, arbt_.Length );
    } // writeBytes()

    public static byte [] readBytes(this Stream stream_, int nCount_ = 0) {
      // A nonzero nCount_ reads a fixed-size block with no length prefix; zero means the length is
      // read from the stream first.
      if (nCount_ != 0) {
        byte [] arbtFixed = new byte [nCount_];

        stream_.Read(arbtFixed, 0, nCount_);

        return arbtFixed;
      }

      ulong ulCount = readPacked(stream_); // prefix with length
      // The length must fit an int to size the array.
      if (ulCount > int.MaxValue)
        throw new InvalidDataException();
      int nCount = (int)ulCount;

      // Non-seekable streams have no Length to check against, so the bytes are gathered in chunks
      // until the count is reached.
      if (!stream_.CanSeek)
        return readBytesChunked(stream_, nCount);

      // On seekable streams a length larger than the bytes left is rejected before the array is
      // allocated.
      if (nCount > stream_.Length - stream_.Position)
        throw new EndOfStreamException();

      byte [] arbt = new byte [nCount];

      stream_.Read(arbt, 0, nCount);

      return arbt;
    } // readBytes()

    /// <summary>
    /// Reads exactly nCount_ bytes through a buffer of at most 81920 bytes, looping because Read
    /// may return fewer bytes than asked; a return of 0 before the count is reached means the
    /// stream ended. A count of 0 yields an empty array.
    /// </summary>
    private static byte [] readBytesChunked(Stream stream_, int nCount_) {
      const int nChunk = 81920;
      using (var ms = new MemoryStream()) {
        var buf = new byte [Math.Min(nChunk, nCount_)];
        int nLeft = nCount_;
        while (nLeft > 0) {
          int nRead = stream_.Read(buf, 0, Math.Min(buf.Length, nLeft));
          if (nRead <= 0)
            throw new EndOfStreamException();
          ms.Write(buf, 0, nRead);
          nLeft -= nRead;
        }
        return ms.ToArray();
      }
    }
    
    /// <summary>
    /// Записывает массив символов
    /// </summary>
    /// <param name="stream_">поток</param>
    /// <param name="chars_">символы для записи</param>
    public static void write(this Stream stream_, char [] chars_) {
      // The characters are joined into one string and written as length-prefixed UTF-8, which
      // readChars decodes back into a char array.
      stream_.write( _enc.GetBytes( string.Join( "", chars_ ) ) );
    }
    
    public static char [] readChars(this Stream stream_) {
      return _enc.GetString(stream_.readBytes()).ToCharArray();
    }

    /// <summary>
    /// Записывает булево значение
    /// </summary>
    /// <param name="stream_">поток данных</param>
    /// <param name="bValue_">значение для записи</param>
    public static void write(this Stream stream_, bool bValue_) {
      // One raw byte, 1 or 0; readBoolean treats any nonzero byte as true.
      stream_.WriteByte( bValue_ ? (byte)1 : (byte)0 );
    }

    /// <summary>
    /// Читает булево значение
    /// </summary>
    /// <param name="stream_">поток данных</param>
    /// <returns>считанное булево значение</returns>
    public static bool readBoolean(this Stream stream_) {
      return stream_.ReadByte() != 0;
    }

    /// <summary>
    /// Записывает вещественное число
    /// </summary>
    /// <param name="stream_">поток данных</param>
    /// <param name="fValue_">значение для записи</param>
    public static void write(this Stream stream_, float fValue_) {
      // The float is widened to double and its 64-bit pattern is written packed, and readSingle
      // narrows it back. 0.0 packs to one byte, while a value such as 1.0 has a bit pattern above
      // 2^56 and takes nine.
      stream_.writePacked((ulong)(BitConverter.DoubleToInt64Bits( fValue_ )));
    }

    /// <summary>
    /// Запись целого числа со знаком
    /// </summary>
    /// <param name="stream_">поток данных</param>
    /// <param name="lValue_">записываемое значение</param>
    [Obsolete("Использовать writePackedSigned для экономии байта за счёт бита.")]
    public static void write(this Stream stream_, long lValue_) {
      // Writes a sign byte through write(bool) and then the packed magnitude. write(DateTime),
      // write(TimeSpan), write(DateTimeOffset) and the signed integer paths for parameters and
      // objects still use this layout, so their readers must use readInt64.
      bool bNegative = lValue_ < 0;

      write( stream_, bNegative );
      if ( bNegative )
        writePacked( stream_, (ulong)( -1 * lValue_ ) );
      else
        writePacked( stream_, (ulong)lValue_ );
    }

    /// <summary>
    /// Чтение целого числа со знаком
    /// </summary>
    /// <param name="stream_">Поток данных</param>
    /// <returns>Считанное значение</returns>
    [Obsolete("Использовать readPackedSigned для экономии байта за счёт бита.")]
    public static long readInt64(this Stream stream_) {
      // Reads the sign byte first and then the magnitude, the order write(long) produces.
      bool  bNegative = readBoolean( stream_ );
      long  lRes = (long)readPacked( stream_ );
      return bNegative ? -1 * lRes : lRes;
    }

    /// <summary>
    /// Чтение вещественного числа
    /// </summary>
    /// <param name="stream_">Поток данных</param>
    /// <returns>Считанное число</returns>
    public static float readSingle(this Stream stream_) {
      return (float)BitConverter.Int64BitsToDouble( (long)stream_.readPacked() );
    }

    /// <summary>
    /// Записывает вещественное число
    /// </summary>
    /// <param name="stream_">поток данных</param>
    /// <param name="dValue_">значение для записи</param>
    public static void write(this Stream stream_, double dValue_) {
      stream_.writePacked((ulong)(BitConverter.DoubleToInt64Bits( dValue_ )));
    }

    /// <summary>
    /// Читает вещественное число
    /// </summary>
    /// <param name="stream_">поток данных</param>
    /// <returns>считанное значение</returns>
    public static double readDouble(this Stream stream_) {
      return BitConverter.Int64BitsToDouble( (long)stream_.readPacked() );
    }

    /// <summary>
    /// Записывает decimal
    /// </summary>
    /// <param name="stream_">поток данных</param>
    /// <param name="decValue_">значение для записи</param>
    public static void write(this Stream stream_, decimal decValue_) {
      // Decimal.GetBits yields four ints (low, middle and high parts plus the scale and sign
      // word); they are copied as 16 raw bytes in memory order and written with a length prefix.
      int[] anBits = Decimal.GetBits(decValue_);
      var   abtBits = new byte[ anBits.Length * 4 ];
      Buffer.BlockCopy(anBits, 0, abtBits, 0, abtBits.Length);
      stream_.write( abtBits );
    }

    /// <summary>
    /// Читает decimal
    /// </summary>
    /// <param name="stream_">поток данных</param>
    /// <returns>считанное значение</returns>
    public static decimal readDecimal(this Stream stream_) {
      var   abtBits = stream_.readBytes();
      // Only 16 bytes can form the four ints that new Decimal(int[]) needs.
      if (abtBits.Length != 16)
        throw new InvalidDataException();
      var   anBits = new int[4];
      Buffer.BlockCopy(abtBits, 0, anBits, 0, abtBits.Length);
      return new Decimal(anBits);
    }

    /// <summary>
    /// Записывает guid
    /// </summary>
    /// <param name="stream_">поток данных</param>
    /// <param name="guid_">значение для записи</param>
    public static void write(this Stream stream_, Guid guid_) {
      // Guid.ToByteArray gives 16 bytes, written without a length prefix because readGuid reads
      // exactly 16.
      byte[] bytes = guid_.ToByteArray();
      stream_.write(bytes, false);
    }

    /// <summary>
    /// Читает guid
    /// </summary>
    /// <param name="stream_">поток данных</param>
    /// <returns>считанное значение</returns>
    public static Guid readGuid(this Stream stream_) {
      // A network stream may give fewer bytes a read, so all 16 are gathered.
      byte[] bytes = readBytesChunked(stream_, 16);
      return new Guid(bytes);
    }

    /// <summary>
    /// Layout: table name, column count, one "name,type" string per column, row count, then for
    /// each row a null bitmap (one bit per column, low bit first, ceil(columns/8) bytes) followed
    /// by the non-null cells in column order. Typed columns go through write(object) with no type
    /// tag, since the reader knows the column type; columns typed object go through writeObject,
    /// which writes the runtime type name first.
    /// </summary>
    public static void write(this Stream stream_, DataTable data_) {
      stream_.write(data_.TableName);
      var columns = data_.Columns.Cast<DataColumn>().Select(
        column => column.ColumnName + "," + column.DataType);
      IList<string> columnsCollection = columns as IList<string> ?? columns.ToList();
      writePacked(stream_, (uint) columnsCollection.Count());
      foreach (var c in columnsCollection) stream_.write(c);
      writePacked(stream_, (uint) data_.Rows.Count);
      foreach (DataRow row in data_.Rows) {
        // flags
        byte       flags = 0;
        int        flag = 1;
        // A set bit marks a non-DBNull cell; after eight columns flag reaches 256 and the full
        // byte is flushed.
        foreach (var cell in row.ItemArray) {
          if(!(cell is DBNull))
            flags |= (byte)flag;
          flag <<= 1;
          if((flag & 256) != 0) {
            stream_.WriteByte((byte)flags);
            flags = 0;
            flag = 1;
          }
        }
        // Flushes the last partial byte, since a column count divisible by 8 was already flushed
        // in the loop. With 10 columns a row gets two bitmap bytes, the second holding the bits
        // for columns 8 and 9.
        if(columnsCollection.Count%8 != 0)
          stream_.WriteByte((byte)flags);
        int cellNum = 0;
        // data
        foreach (var cell in row.ItemArray) {
          // DBNull cells in typed columns write nothing through write(object), matching the
          // cleared bit the reader skips on.
          if(data_.Columns[cellNum++].DataType != typeof(object))
            stream_.write(cell);
          else if(!(cell is DBNull))
            stream_.writeObject(cell);
        }
      }
    }

    public static DataTable readDataTable(this Stream stream_) {
      // название таблицы
      var   tableName = stream_.readString();
      // число колонок
      var   columnCount = (int)stream_.readPacked();
      // создаём таблицу
      var   table = new DataTable(tableName);

      // создаём колонки таблицы
      for (var i = 0; i < columnCount; i++) {
        // Element 0 of the split "name,type" string is the column name and element 1 the type
        // name.
        var   columnInfo = stream_.readString().Split(new [] { ',' });
        var   columnType = Type.GetType(columnInfo.ElementAt(1));
        var   column = new DataColumn {
          ColumnName = columnInfo.ElementAt(0),
          DataType = columnType
        };
        // DateTime values are written and read as UTC, so the column is put in UTC mode to match.
        if(column.DataType == typeof(DateTime))
          column.DateTimeMode = DataSetDateTime.Utc;
        table.Columns.Add(column);
      }

      // число строк в таблице
      int   rowsCount = (int)stream_.readPacked();

      while (rowsCount-- > 0) {
        var   flags = new List<byte>();

        // Reads ceil(columnCount / 8) bitmap bytes, the same number the writer emits per row.
        for(int i = 0; i < Math.Ceiling((decimal)columnCount/8); i++)
          flags.Add((byte)stream_.ReadByte());
        var   row = table.NewRow();

        foreach (DataColumn column in table.Columns) {
          // Column ordinal n maps to bit n % 8 of byte n / 8; for ordinal 9 that is bit 1 of the
          // second byte. Cells with a cleared bit are left unset.
          byte flag = (byte)(1 << column.Ordinal % 8);
          byte flagBlock = flags.ElementAt(column.Ordinal/8);
          if((flag & flagBlock) != 0) {
            // For object-typed columns readObject first reads the type name that writeObject
            // wrote.
            row[column] = stream_.readObject(column.DataType);
          }
        }
        table.Rows.Add(row);
      }
      return table;
    }

    public static void write(this Stream stream_, DataSet data_) {
      // Table count, then each table in the DataTable layout.
      writePacked(stream_, (uint)data_.Tables.Count);
      foreach(DataTable table in data_.Tables)
        stream_.write(table);
    }

    public static DataSet readDataSet(this Stream stream_) {
      var   dataSet = new DataSet();

      // число таблиц в набоае данных
      var   tablesCount = stream_.readPacked();

      while(tablesCount-- != 0)
        dataSet.Tables.Add(stream_.readDataTable());
      return dataSet;
    }

    public static void write(this Stream stream_, string sText_) { //-V3013
      // Strings are length-prefixed UTF-8, so an empty string writes only the prefix byte 0.
      stream_.write(_enc.GetBytes(sText_), true);
    }

    public static string readString(this Stream stream_) {
      return _enc.GetString(stream_.readBytes());
    }

    /// <summary>
    /// Write "interface" for reading IEnumerable&lt;SqlParameter&gt;()
    /// </summary>
    /// <param name="stream_"></param>
    /// <param name="params_"></param>
    public static void write(this Stream stream_, IEnumerable<SqlParameter> params_) {
      // Layout: parameter count, then a bitmap with one bit per parameter, set when its value is
      // neither null nor DBNull (low bit first, flushed every eight), then each parameter through
      // write(SqlParameter).
      IList<SqlParameter> prms = params_ as IList<SqlParameter> ?? params_.ToList();
      writePacked(stream_, (ulong)prms.Count());
      byte flags = 0;
      int flag = 1;
      foreach (var param in prms) {
        if(param.Value != null && !(param.Value is DBNull)) {
          flags |= (byte)flag;
        }
        flag <<= 1;
        if((flag & 256) != 0) {
          stream_.WriteByte((byte)flags);
          flags = 0;
          flag = 1;
        }
      }
      // Writes the final partial bitmap byte, since a count divisible by 8 was already flushed
      // inside the loop.
      if (prms.Count%8 != 0)
        stream_.WriteByte((byte)flags);
      
      foreach (var p in prms)
        stream_.write(p);
    }
    
    public static IEnumerable<SqlParameter> readSqlParameters(this Stream stream_) {
      ulong count = stream_.readPacked();
      var flags = new List<byte>();
      // Reads ceil(count/8) bitmap bytes before any parameter, the same number the writer emits.
      foreach(var i in (Enumerable.Range(0, (int)Math.Ceiling((double)count/8))))
        flags.Add((byte)stream_.ReadByte());
      var prms = new List<SqlParameter>();
      for(var i = 0; i < flags.Count(); i++) {
        byte currentFlags = flags.ElementAt(i);
        int flag = 1;
        // Each byte covers eight parameters except the last, which covers count % 8 when that is
        // nonzero. With 10 parameters there are two bytes: 8 parameters from the first and 2 from
        // the second.
        var lastBlockLen = (ulong)(i == (flags.Count() - 1) && (count%8) > 0 ? count%8 : 8);
        while (lastBlockLen-- != 0) {
          // A cleared bit means the writer stopped after name, direction and type, so no type name
          // or value is read for that parameter.
          prms.Add(stream_.readSqlParameter((currentFlags & flag) == 0));
          flag <<= 1;
        }
      }
      return prms;
    }

    public static void write(this Stream stream_, DateTime dtTime_) {
      // An Unspecified kind is taken as UTC rather than converted from local time, so
      // ToUniversalTime leaves it unchanged.
      if (dtTime_.Kind == DateTimeKind.Unspecified)
        dtTime_ = DateTime.SpecifyKind(dtTime_, DateTimeKind.Utc);
      // Stored as signed ticks from _dtZero through write(long); readDateTime adds them back and
      // returns a UTC DateTime.
      stream_.write((dtTime_.ToUniversalTime() - _dtZero).Ticks);
    }

    public static DateTime readDateTime(this Stream stream_) {
      return _dtZero.AddTicks(stream_.readInt64());
    }

    public static void write(this Stream stream_, TimeSpan dtTimeSpan_) {
      stream_.write(dtTimeSpan_.Ticks);
    }

    public static TimeSpan readTimeSpan(this Stream stream_) {
      return new TimeSpan(stream_.readInt64());
    }

    public static void write(this Stream stream_, DateTimeOffset dtOffset_) {
      // Stores the clock ticks as shown in the value's own offset and then the offset itself, so
      // readDateTimeOffset rebuilds the same clock time and offset.
      stream_.write(dtOffset_.DateTime.Ticks);
      stream_.write(dtOffset_.Offset);
    }

    public static DateTimeOffset readDateTimeOffset(this Stream stream_) {
      return new DateTimeOffset(stream_.readInt64(), stream_.readTimeSpan());
    }

    /// <summary>
    /// Writes name, direction and SqlDbType; a null or DBNull value stops there, matching the
    /// bitmap bit cleared by the list writer. Otherwise the runtime type name follows, then the
    /// value encoded by SqlDbType rather than by runtime type, so the value must suit the cast or
    /// conversion of its case.
    /// </summary>
    private static void write(this Stream stream_, SqlParameter prm_) {
      stream_.write(prm_.ParameterName);
      stream_.writePacked((ulong)prm_.Direction);
      stream_.writePacked((ulong)prm_.SqlDbType);
      if (prm_.Value == null || Convert.IsDBNull(prm_.Value))
        return;
      var typeName = prm_.Value.GetType().ToString();
      // Every "System." occurrence is dropped to shorten the name, e.g. "System.Int32" becomes
      // "Int32", and readSqlParameter prepends "System." again; Structured keeps the full name.
      if(prm_.SqlDbType != SqlDbType.Structured)
        typeName = typeName.Replace("System.", "");
      stream_.write(typeName);
      switch(prm_.SqlDbType) {
        case SqlDbType.Bit:
          stream_.write((bool)prm_.Value);
          break;
        case SqlDbType.DateTime:
        case SqlDbType.SmallDateTime:
        case SqlDbType.Date:
        case SqlDbType.DateTime2:
          stream_.write((DateTime)prm_.Value);
          break;
        case SqlDbType.Time:
          stream_.write((TimeSpan)prm_.Value);
          break;
        case SqlDbType.DateTimeOffset:
          stream_.write((DateTimeOffset)prm_.Value);
          break;
        case SqlDbType.Decimal:
        case SqlDbType.Money:
        case SqlDbType.SmallMoney:
          stream_.write(Convert.ToDecimal(prm_.Value));
          break;
        case SqlDbType.Float:
          stream_.write(Convert.ToDouble(prm_.Value));
          break;
        case SqlDbType.Real:
          stream_.write(Convert.ToSingle(prm_.Value));
          break;
        case SqlDbType.UniqueIdentifier:
          stream_.write((Guid)prm_.Value);
          break;
        case SqlDbType.BigInt:
        case SqlDbType.Int:
        case SqlDbType.SmallInt:
          // Int, SmallInt and BigInt share the sign-byte plus magnitude layout; the reader gets a
          // long and converts it back using the type name.
          long value = Convert.ToInt64(prm_.Value);
          stream_.write(value);
          break;
        case SqlDbType.TinyInt:
          stream_.WriteByte(Convert.ToByte(prm_.Value));
          break;
        case SqlDbType.Char:
        case SqlDbType.NChar:
        case SqlDbType.NText:
        case SqlDbType.NVarChar:
        case SqlDbType.Text:
        case SqlDbType.VarChar:
        case SqlDbType.Xml:
          stream_.write((string)prm_.Value);
          break;
        case SqlDbType.Binary:
        case SqlDbType.Image:
        case SqlDbType.Timestamp:
        case SqlDbType.VarBinary:
          stream_.write((byte[])prm_.Value, true);
          break;
        case SqlDbType.Structured:
          stream_.write((DataTable)prm_.Value);
          break;
        case SqlDbType.Variant:
          stream_.writeObject(prm_.Value);
          break;
        // Any other SqlDbType has no encoding; the exception comes after the header and type name
        // were already written.
        default:
          throw new NotImplementedException();
      }
    }

    /// <summary>
    /// Reads the header fields in writer order; when the list bitmap marks the value as null, only
    /// this header is in the stream.
    /// </summary>
    private static SqlParameter readSqlParameter(this Stream stream_, bool bValueIsNull_ = false) {
      var prm = new SqlParameter{
        ParameterName = stream_.readString(),
        Direction = (ParameterDirection)stream_.readPacked(),
        SqlDbType = (SqlDbType)stream_.readPacked()
      };
      if(bValueIsNull_) {
        prm.Value = null;
        return prm;
      }
      string typeName = stream_.readString();
      if (prm.SqlDbType != SqlDbType.Structured)
        typeName = "System." + typeName;


      object value = null;

      // The value is decoded by SqlDbType in the same grouping as the switch in
      // write(SqlParameter); an unmatched type yields a plain object, which is rejected below.
      if (prm.SqlDbType == SqlDbType.SmallInt || prm.SqlDbType == SqlDbType.Int || prm.SqlDbType == SqlDbType.BigInt)
        value = (object)stream_.readInt64();
      else
        value = prm.SqlDbType == SqlDbType.Bit ? (object)stream_.readBoolean()
          : prm.SqlDbType == SqlDbType.TinyInt ? (object)stream_.ReadByte()
          : prm.SqlDbType == SqlDbType.DateTime ||
            prm.SqlDbType == SqlDbType.Date ||
            prm.SqlDbType == SqlDbType.DateTime2 ||
            prm.SqlDbType == SqlDbType.SmallDateTime ? (object)stream_.readDateTime()
          : prm.SqlDbType == SqlDbType.Time ? (object)stream_.readTimeSpan()
          : prm.SqlDbType == SqlDbType.DateTimeOffset ? (object)stream_.readDateTimeOffset()
          : prm.SqlDbType == SqlDbType.Decimal ||
            prm.SqlDbType == SqlDbType.Money ||
            prm.SqlDbType == SqlDbType.SmallMoney ? (object)stream_.readDecimal()
          : prm.SqlDbType == SqlDbType.Float ? (object)stream_.readDouble()
          : prm.SqlDbType == SqlDbType.Real ? (object)stream_.readSingle()
          : prm.SqlDbType == SqlDbType.UniqueIdentifier ? (object)stream_.readGuid()
          : prm.SqlDbType == SqlDbType.NChar ||
            prm.SqlDbType == SqlDbType.Char ||
            prm.SqlDbType == SqlDbType.NText ||
            prm.SqlDbType == SqlDbType.NVarChar ||
            prm.SqlDbType == SqlDbType.VarChar ||
            prm.SqlDbType == SqlDbType.Xml ||
            prm.SqlDbType == SqlDbType.Text ? (object)stream_.readString()
          : prm.SqlDbType == SqlDbType.Binary ||
            prm.SqlDbType == SqlDbType.Image ||
            prm.SqlDbType == SqlDbType.Timestamp ||
            prm.SqlDbType == SqlDbType.VarBinary ? (object)stream_.readBytes()
          : prm.SqlDbType == SqlDbType.Structured ? (object)stream_.readDataTable()
          : prm.SqlDbType == SqlDbType.Variant ? stream_.readObject()
          : new object();

      if(value.GetType() == typeof(object))
        throw new NotSupportedException();
      // Converts to the recorded runtime type when Type.GetType resolves it, e.g. a long read for
      // SqlDbType.Int with type "System.Int32" becomes an int again; an unresolved name leaves the
      // decoded value as is.
      var t = Type.GetType(typeName);
      if(t != null)
        value = Convert.ChangeType(value, t);
      prm.Value = value;
      return prm;
    }

    /// <summary>
    /// Пишет объект в поток байтов, вызывая методы по типу объекта
    /// </summary>
    /// <param name="stream_">поток для записи</param>
    /// <param name="obj_">объект для записи</param>
    public static void write(this Stream stream_, object obj_) {
      // Null and DBNull write nothing, so callers must mark them separately, as the bitmaps in the
      // DataTable and parameter writers do. Enums are written as their underlying integer type.
      if(obj_ == null || obj_ is DBNull)
        return;
      Type objType = obj_.GetType();

      if(objType.IsEnum)
        objType = objType.GetEnumUnderlyingType();
      if(objType == typeof(byte))
        stream_.WriteByte((byte)obj_);
      else if(objType == typeof(bool))
        stream_.write((bool)obj_);
      else if(objType == typeof(byte[]))
        stream_.write((byte[])obj_, true);
      else if(objType == typeof(char[]))
        stream_.write((char[])obj_);
      else if(objType == typeof(DateTime))
        stream_.write((DateTime)obj_);
      else if(objType == typeof(DateTimeOffset))
        stream_.write((DateTimeOffset)obj_);
      else if(objType == typeof(double))
        stream_.write((double)obj_);
      else if(objType == typeof(Guid))
        stream_.write((Guid)obj_);
      else if(objType == typeof(short) || objType == typeof(int) || objType == typeof(long)) {
        // All signed integer widths share the write(long) layout and unsigned widths the plain
        // packed layout; readObject converts back to the requested width.
        object value = Convert.ChangeType(obj_, typeof(long));
        stream_.write((long)value);
      }
      else if(objType == typeof(ushort) || objType == typeof(uint) || objType == typeof(ulong)) {
        object value = Convert.ChangeType(obj_, typeof(ulong));
        stream_.writePacked((ulong)value);
      }
      else if(objType == typeof(float))
        stream_.write((float)obj_);
      else if(objType == typeof(decimal))
        stream_.write((decimal)obj_);
      else if(objType == typeof(string))
        stream_.write((string)obj_);
      else if(objType == typeof(TimeSpan))
        stream_.write((TimeSpan)obj_);
      else if(typeof(XNode).IsAssignableFrom(objType))
        stream_.write((XNode)obj_);
      else 
        throw new NotSupportedException();
    }
    
    /// <summary>
    /// Пишет объект в поток, в начале записывая его тип
    /// </summary>
    /// <param name="stream_">поток для записи</param>
    /// <param name="obj_">записываемый объект</param>
    public static void writeObject(this Stream stream_, object obj_) {
      // Writes the runtime FullName first so readObject() can resolve the type; null writes
      // nothing, not even a name.
      if(obj_ == null)
        return;
      stream_.write(obj_.GetType().FullName);
      stream_.write(obj_);
    }

    /// <summary>
    /// Собственно чтение объекта из потока данных. Тип объекта - указан в потоке данных
    /// </summary>
    /// <param name="stream_">поток данных</param>
    /// <returns>считанный объект</returns>
    public static object readObject(this Stream stream_) {
      // Reads the type name written by writeObject and decodes the value as that type.
      Type objType = Type.GetType(stream_.readString());
      return stream_.readObject(objType);
    }
    
    /// <summary>
    /// Собственно чтение объекта из потока данных. Тип объекта - указывается параметрами методу
    /// </summary>
    /// <param name="stream_">поток данных</param>
    /// <param name="type_">тип объекта для считывания</param>
    /// <returns>Считанный объект</returns>
    public static object readObject(this Stream stream_, Type type_) {

      // Enums decode through their underlying type, and a declared type of object means the
      // concrete type name follows in the stream.
      Type type = type_.IsEnum
        ? type_.GetEnumUnderlyingType()
        : (type_ == typeof(object) ? Type.GetType(stream_.readString()) : type_);

      object value =
          type == typeof(byte) ? stream_.ReadByte()
        : type == typeof(bool) ? (object)stream_.readBoolean()
        : type == typeof(byte[]) ? (object)stream_.readBytes()
        : type == typeof(char[]) ? stream_.readChars()
        : type == typeof(DateTime) ? (object)stream_.readDateTime()
        : type == typeof(DateTimeOffset) ? (object)stream_.readDateTimeOffset()
        : type == typeof(double) ? (object)stream_.readDouble()
        : type == typeof(Guid) ? (object)stream_.readGuid()
        : type == typeof(short) || type == typeof(int) || type == typeof(long) ? (object)stream_.readInt64()
        : type == typeof(ushort) || type == typeof(uint) || type == typeof(ulong) ? (object)stream_.readPacked()
        : type == typeof(float) ? (object)stream_.readSingle()
        : type == typeof(string) ? stream_.readString()
        : type == typeof(TimeSpan) ? (object)stream_.readTimeSpan()
        : type == typeof(decimal) ? (object)stream_.readDecimal()
        : type == typeof(object) ? stream_.readObject()
        : new object();
      
      // Types with no decoder produce a plain object and are rejected here.
      if(value.GetType() == typeof(object))
        throw new NotSupportedException();
      // Converts the decoded value to the wanted type: a long read for an int column becomes an
      // int, and an underlying integer becomes the enum value through Enum.ToObject.
      value = type_.IsEnum
        ? Enum.ToObject(type_, value)
        : Convert.ChangeType(value, type);
      return value;
    }
  } // class
}// namespace
