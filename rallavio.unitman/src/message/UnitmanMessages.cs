namespace rallavio.unitman.message
{
  /// <summary>
  /// Типы сообщений протокола диспетчера блоков
  /// </summary>
  public enum UnitmanMessages
  {
    /// <summary>
    /// Values are implicit from 0; reordering changes the message type numbers.
    /// </summary>
    Connect,
    Resources,
    Units,
    Files,
    Notification,
    UnitsState,
    sendResources,
    NeedFiles,
    GetUnitsForHost,
  }
}

// Named in usings of this assembly; holds no types of its own.
namespace rallavio.aip.message
{
}
