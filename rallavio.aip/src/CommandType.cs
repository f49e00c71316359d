namespace rallavio.aip
{
  /// <summary>
  /// Command kind of an OldCommand; travels as a packed ulong.
  /// </summary>
  public enum CommandType : ulong
  {
  }
}

namespace rallavio.aip.crypto
{
}
