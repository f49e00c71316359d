/*
 * Keeps the logic units on this host in line with the list the server assigns. It fetches missing
 * or outdated assembly files, loads each unit from its assembly, registers it with the router
 * under its IP addresses, and starts, stops or unloads it according to its mode. Handlers record
 * unit state in the config-backed UnitsInfo list and report it to the server as UnitsState;
 * Monitoring repeats that report every 10 seconds until the stop token is cancelled. FilesReceived
 * writes the received files, moves locked ones aside under a tilde suffix and restarts the
 * program, and doStart later deletes those leftovers. Loading and starting follow sortUnits order:
 * database units first, tools last, the rest by class.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Net;

using rallavio.alu;
using rallavio.aip;
using rallavio.unitman.message;
using rallavio.utils;

namespace rallavio.unitman.client
{
  // Логика модуля UnitmanClient
  internal class UnitLogic : SmartThread
  {
    // Токен остановки
    private CancellationTokenSource _token;

    // Происходит остановка
    private bool _stopping;

    // Загруженные модули
    private Dictionary<Int32, LogicUnit> LoadedUnits = new Dictionary<Int32, LogicUnit>();

    // Ожидающие динамические модули
    private Dictionary<UnitID, Message> AwaitingDynamicUnits = new Dictionary<UnitID, Message>();

    // Токен остановки загрузки модулей
    private CancellationTokenSource _startToken = new CancellationTokenSource();

    // Мониторинг модулей запущен
    private Boolean UnitsMonitoringStarted = false;

    // Конструктор
    public UnitLogic() : base(false, true)
    {
      // Подписка на события юнита
      Program.Unit.WhenUnitsAssigned += r => signal<IEnumerable<UnitInfo>>(UnitsAssigned, r);
      Program.Unit.WhenUnitFilesReceived += r => signal<IEnumerable<UnitInfo>>(FilesReceived, r);
      // Without a server, LoadFromConf starts the units saved in the local configuration and then
      // asks the server for a fresh list.
      Program.Unit.WhenServerNotFound += () => signal(LoadFromConf);
      Program.Unit.WhenDynamicUnitResponse += m => signal<ResultResponse>(DynamicUnitResponse, m);

      // Подписка на получение связей
      Program.Router.WhenAnnounceReceived += (a) => signal(AnnounceReceived, a);
    }

    // Запуск
    protected override void processStart() { doStart(); }

    // Остановка
    protected override void processStop() { doStop(); }

    // Обработка исключения
    protected override Boolean processException(Exception exc_)
    {
      // Обработка исключения
      Program.CatchException(exc_).Wait();

      // Стоп-старт
      doStop();
      // Stopping first cancels the old token and marks units unloaded. doStart then creates a new
      // token and applies each loaded unit's mode again.
      doStart();

      return true;
    }

    // Запуск
    private void doStart()
    {
      // Инициализация токена остановки
      _token = new CancellationTokenSource();

      // Monitoring that ended with the old token starts again with the new one.
      if (UnitsMonitoringStarted)
        Task.Factory.StartNew(() => signal(Monitoring), TaskCreationOptions.PreferFairness);

      // Удаление устаревших файлов
      foreach (var unitFolder in GetUnitFolders(default(RallavioAssemblyTypes)))
      {
        if (!Directory.Exists(unitFolder))
        {
          continue;
        }

        // The pattern matches any name ending in three tildes, so it also catches the longer
        // suffixes FilesReceived uses when a plain "~~~" name already exists.
        foreach (var expiredFile in Directory.GetFiles(unitFolder, "*~~~"))
        {
          try
          {
            File.Delete(expiredFile);
          }
          catch (Exception exc)
          {
            Program.CatchException(exc);
          }
        }
      }

      // Запуск модулей
      if (LoadedUnits.Count > 0)
      {
        Program.Log("запуск модулей");

        // doStop does not empty LoadedUnits, so each unit here takes the already-loaded branch of
        // CheckUnitState. bWaitStart is false, so starts are not awaited.
        UnitsInfo.sortUnits().ToList().ForEach(u => CheckUnitState(u, false));

        // Отправка состояния модулей
        Program.Unit.SendServer(UnitmanMessages.UnitsState, UnitsInfo);
      }
    }

    // Остановка
    private void doStop()
    {
      // A call made while a stop is still running returns at once, so units are not stopped twice.
      if (_stopping)
      {
        return;
      }
      _stopping = true;
      try
      {
        // Cancelling the token ends the Monitoring loop, which doStart resumes with a fresh token.
        _token.Cancel();

        // Установка состояния модулям
        UnitsInfo.ForEach(u => { if (u.State != UnitStates.Error) u.State = UnitStates.Unloaded; });

        // Отправка состояния
        Program.Unit.SendServer(UnitmanMessages.UnitsState, UnitsInfo);

        // Остановка модулей
        if (LoadedUnits.Count > 0)
        {
          Program.Log("остановка модулей");

          // WaitAny returns 0 when every stop finishes before the 60-second delay and 1 when the
          // delay ends first. In that second case the program is restarted instead of waiting
          // longer.
          if (Task.WaitAny(
                Task.WhenAll(
                  LoadedUnits.Values.Select(u =>
                  {
                    // A unit whose stop throws at once still gives WhenAll a completed task, so
                    // one failing unit does not hold up the wait.
                    Task stop = Task.FromResult<Object>(null);

                    try
                    {
                      stop = u.stop();
                    }
                    catch (Exception exc)
                    {
                      Program.CatchException(exc, String.Format("*****ОШИБКА***** при остановке модуля {0}: ", UnitsInfo.FirstOrDefault(ui => ui.GUID == (Guid)u.ID)?.Name));
                    }

                    return stop;
                  }).ToArray()), Task.Delay(60000)) != 0)
          {
            Program.Restart();
            return;
          }
        }
      }
      catch
      {
        // A stop that failed part way leaves the next stop free to run.
        _stopping = false;
        throw;
      }
      _stopping = false;
    }

    // Мониторинг модулей
    private void Monitoring()
    {
      // Отправка состояния модулей
      Program.Unit.SendServer(UnitmanMessages.UnitsState, UnitsInfo);

      // The next report is scheduled only if _token is still active, so cancelling it in doStop
      // ends the 10-second loop.
      Task.Delay(10000, _token.Token).ContinueWith(t => signal(Monitoring), _token.Token);
    }

    // Получен список модулей
    private void UnitsAssigned(IEnumerable<UnitInfo> unitInfos_)
    {
      Program.LogMethod();

      // Cancelling the old token stops delayed starts that CheckUnitState queued but has not yet
      // run. The new token is used by starts queued from this list.
      _startToken.Cancel();
      _startToken = new CancellationTokenSource();

      // ToArray takes a snapshot, because UnitsInfo is modified inside the loop.
      foreach (var ui in UnitsInfo.Where(ui => !unitInfos_.Any(u => u.Id == ui.Id)).ToArray())
      {
        // Прибивание загруженных модулей
        if (LoadedUnits.ContainsKey(ui.Id))
        {
          KillUnit(ui);
        }

        // Изъятие старой информации
        UnitsInfo.Remove(ui);
      }

      List<Int32> needFiles = new List<Int32>();
      foreach (var unitInfo in unitInfos_.sortUnits())
      {
        try
        {
          var needRestart = false;

          // Поиск локальной информации о модуле
          var unit = UnitsInfo.FirstOrDefault(u => u.Id == unitInfo.Id);

          // Модуль в кэше отсутствует
          if (unit == null)
          {
            // Добавление модуля полученного от сервера в кэш
            UnitsInfo.Add(unitInfo);
            unit = unitInfo;
          }

          // Поиск файлов, которых нет и нужно запросить с сервера...
          foreach (var file in unitInfo.Files)
          {
            var oldFile = unit.Files.FirstOrDefault(f => f.Id == file.Id);

            foreach (var unitFolder in GetUnitFolders((file.AssemblyType ?? default(RallavioAssemblyTypes)) | unitInfo.AssemblyType))
            {
              // Получение версии
              Version assemblyVersionInFolder = null;
              Version newAssemblyVersion = null;
              try
              {
                // If reading the old file's version throws, the new file's version is not read
                // either, and both stay null.
                assemblyVersionInFolder = oldFile == null ?
                  null :
                  AssemblyName.GetAssemblyName(Path.Combine(unitFolder, oldFile.Name)).Version;
                newAssemblyVersion = file == null ?
                  null :
                  AssemblyName.GetAssemblyName(Path.Combine(unitFolder, file.Name)).Version;
              }
              catch (Exception)
              {
              }

              // A file is requested only if the cached record is not confirmed on disk and the
              // expected file is also not confirmed. For example, with SuppressDowngrade on, a
              // disk version of 2.0 against an expected 1.0 is kept and not requested.
              if ((oldFile == null || oldFile.CompareTo(file) != 0 || !File.Exists(Path.Combine(unitFolder, oldFile.Name)) || assemblyVersionInFolder != oldFile.FileVersion) &&
                  (!File.Exists(Path.Combine(unitFolder, file.Name)) || newAssemblyVersion != file.FileVersion && (!Program.Config.SuppressDowngrade || !(newAssemblyVersion > file.FileVersion))))
              {
                needRestart = true;

                // Files are shared between folders and units, so each id is requested only once.
                if (!needFiles.Contains(file.Id))
                {
                  Program.Log("файл {0} будет запрошен", file.Name);
                  needFiles.Add(file.Id);
                }
              }
            }
          }

          // Обнуление устаревших связей модуля
          Program.Unit.SetUnitLinks(unit.GUID, unit.Links.Where(l => !unitInfo.Links.Any(nl => nl.Source == l.Source && nl.Target == l.Target)), true);

          // Перезапись старой информации о модуле
          UnitsInfo[UnitsInfo.IndexOf(unit)] = unitInfo;

          // Перезапуск модулей после перезагрузки файлов
          if (!needRestart)
          {
            // Units that need new files are not started here. FilesReceived starts them once the
            // files arrive.
            CheckUnitState(unitInfo);
          }
        }
        catch (Exception exc)
        {
          // Обработка исключения
          Program.CatchException(exc);
        }
      }

      // Сброс флага "сирота"
      if (Program.Config.IsOrphan)
      {
        // Leaving orphan mode clears the router's announce. The flag change is then saved with the
        // configuration.
        Program.Router.Announce = null;
      }
      Program.Config.IsOrphan = false;
      Program.Config.Save();

      // Запуск мониторинга модулей
      if (!UnitsMonitoringStarted)
      {
        // The first assigned list starts the monitoring loop. Later lists only send the state
        // once.
        Task.Factory.StartNew(() => signal(Monitoring), TaskCreationOptions.PreferFairness);
        UnitsMonitoringStarted = true;
      }
      else
        Program.Unit.SendServer(UnitmanMessages.UnitsState, UnitsInfo);

      // The request goes out after the states are sent. FilesReceived handles the reply.
      if (needFiles.Count > 0)
        Program.Unit.SendServer(UnitmanMessages.NeedFiles, needFiles);
    }

    // Получены файлы
    private void FilesReceived(IEnumerable<UnitInfo> unitInfos_)
    {
      Program.LogMethod();

      // The flag is shared by the whole batch. Once one file had to be moved aside, later units
      // are not started but marked Unloaded until the restart below.
      var needRestart = false;

      // Обработка новых модулей
      foreach (var unitInfo in unitInfos_.sortUnits())
      {
        try
        {
          // Поиск локальной информации о модуле
          var unit = UnitsInfo.FirstOrDefault(u => u.Id == unitInfo.Id);

          // The exception is caught just below, so only this unit's files are skipped.
          if (unit == null)
          {
            throw new Exception("Для полученных файлов нет информации о модуле.");
          }

          // Сохранение файлов сборок на локальный диск
          foreach (var file in unitInfo.Files)
          {
            // A file is written into each folder its own assembly type or the unit's type selects;
            // for System|User that is both folders.
            foreach (var unitFolder in GetUnitFolders((file.AssemblyType ?? default(RallavioAssemblyTypes)) | unitInfo.AssemblyType))
            {
              if (!Directory.Exists(unitFolder))
              {
                Directory.CreateDirectory(unitFolder);
              }

              var unitFilePath = GetUnitFilePath(unitFolder, file.Name);

              try
              {
                File.WriteAllBytes(unitFilePath, file.Data);
              }
              catch (IOException)
              {
                // The write fails with IOException when the existing file cannot be overwritten.
                // The file is renamed out of the way and the new data written under the original
                // name.
                var expiredSuffix = "~~~";

                while (true)
                {
                  try
                  {
                    File.Move(unitFilePath, unitFilePath + expiredSuffix);
                    break;
                  }
                  catch
                  {
                    expiredSuffix += "~";
                    // Each failed move adds one more tilde. Once the path would exceed 247
                    // characters, the last error is rethrown and the unit's files are abandoned.
                    if ((unitFilePath + expiredSuffix).Length > 247)
                      throw;
                  }
                }

                // Сохранение файла на локалпный диск
                File.WriteAllBytes(unitFilePath, file.Data);

                needRestart = true;
              }
            }
          }

          if (!needRestart)
          {
            // The record is looked up again in UnitsInfo, so CheckUnitState uses the cached
            // settings and not the file batch.
            CheckUnitState(UnitsInfo.First(u => u.Id == unitInfo.Id));
          }
          else
          {
            unit.State = UnitStates.Unloaded;
          }
        }
        catch (Exception exc)
        {
          // Обработка исключения отдельного модуля
          Program.CatchException(exc);
        }
      }

      // Изменение состояния модулей
      Program.Unit.SendServer(UnitmanMessages.UnitsState, UnitsInfo);

      // The restart is needed because a file that was in use was replaced on disk. Its new version
      // can only be loaded after the restart.
      if (needRestart)
      {
        Program.Restart();
      }
    }

    // Проверка и установка состояния модуля
    private void CheckUnitState(UnitInfo unitInfo_, Boolean bWaitStart = false)
    {
      // While set, a failure is reported as an assembly load error. Otherwise it is reported as a
      // unit error.
      String moduleName = null;

      try
      {
        // Deactivate mode and errors during loading leave the state Unloaded.
        unitInfo_.State = UnitStates.Unloaded;

        // Поиск загруженного модуля
        var unit = LoadedUnits.tryGetValue(unitInfo_.Id);

        // Выключенные модули
        if (unit == null)
        {
          if (unitInfo_.Mode != UnitModes.Deactivate)
          {
            // Загрузка модуля
            var unitFile = unitInfo_.Files.First(f => f.Id == unitInfo_.UnitFileId);

            // A unit file that is this program's own assembly maps to Program.Unit and is not
            // loaded a second time.
            if (unitFile.Name == Path.GetFileName(typeof(Program).Assembly.Location))
            {
              unit = Program.Unit;
            }
            else  //Если юнит не клиент:
            {
              moduleName = unitFile.Name;

              var assemblyPath = GetUnitFilePath(GetUnitFolders(unitInfo_.AssemblyType).First(), unitFile.Name);
              // In the reflection-only context types from the unit assembly differ from this
              // program's types, so the attribute is matched by full name.
              var assembly = Assembly.ReflectionOnlyLoadFrom(assemblyPath);

              var logicAttribute = assembly.GetCustomAttributesData().FirstOrDefault(a => a.AttributeType.FullName == typeof(AssemblyLogicUnitInformationAttribute).FullName);
              if (logicAttribute != null)
              {
                var namedArgs = logicAttribute.NamedArguments.ToDictionary(na => na.MemberName, na => na.TypedValue.Value);
                // The type named by the attribute is created with a LogicUnitInformationAttribute
                // built from its Type and Class arguments as the constructor argument.
                unit = Assembly.LoadFrom(((Type)namedArgs["LogicUnitType"]).Assembly.Location)
                  .CreateInstance(((Type)namedArgs["LogicUnitType"]).FullName, false, BindingFlags.Default, null, new[] { new LogicUnitInformationAttribute { Type = (UInt32)namedArgs["Type"], Class = (InfoClass)namedArgs["Class"] } }, null, null) as LogicUnit;
              }

              // Without the assembly attribute, or when creation gave no LogicUnit, the first type
              // whose attribute Type equals the unit's Type is instantiated.
              if (unit == null)
              {
                var asm = Assembly.LoadFrom(assemblyPath);
                var type = asm.GetTypes().FirstOrDefault(t => t.GetCustomAttribute<LogicUnitInformationAttribute>() != null && t.GetCustomAttribute<LogicUnitInformationAttribute>().Type == unitInfo_.Type);
                if (type != null)
                    unit = Activator.CreateInstance(type) as LogicUnit;
              }

              // From here on, a failure is reported under the unit's name.
              moduleName = null;
            }

            if (unit == null)
            {
              throw new Exception(String.Format("Не удалось найти модуль {0} в сборке {1}.", unitInfo_.Name, unitInfo_.Files.First(f => f.Id == unitInfo_.UnitFileId).Name));
            }

            // The unit is registered before it is configured. If a later step throws, it stays in
            // LoadedUnits and the next call takes the already-loaded branch.
            LoadedUnits.Add(unitInfo_.Id, unit);

            unit.Config = unitInfo_.Config;
            unit.Resources = unitInfo_.ResourceParameters;
            unit.InstanceID = unitInfo_.GUID;

            var r = unitInfo_.Resources.Where(r1 => r1.Name == Resources.Network).SelectMany(r1 => r1.Parameters.Where(p => p.Name == ResourceParameters.UnitIP && p.Value != null));
            var ips = r.SelectMany(v => v.Value is String[] ? (String[])v.Value : new[] { v.Value.ToString() }).ToList();
            if (ips.Count() == 0)
              Program.Router.add(unit, IPAddress.Any);
            else
              ips.ForEach(p => Program.Router.add(unit, IPAddress.Parse(p)));
            Program.Unit.SetUnitLinks(unitInfo_.GUID, unitInfo_.Links, false);

            unitInfo_.State = UnitStates.Loaded;
          }

          // Загруженные модули
          if (unitInfo_.Mode == UnitModes.Active)
          {
            // Without waiting, the start runs after StartDelay. If _startToken is cancelled first,
            // NotOnCanceled skips it, and the cancelled task logs no error.
            var startTask = bWaitStart ?
              unit.start() :
              Task.Delay(Program.Config.StartDelay, _startToken.Token)
                .ContinueWith(dt => unit.start(), TaskContinuationOptions.NotOnCanceled)
                .Unwrap();

            if (bWaitStart)
              startTask.Wait();
            else
              startTask
                .ContinueWith(rt =>
                {
                  if (rt.Exception != null)
                  {
                    Program.CatchException(rt.Exception, $"*****ОШИБКА***** при запуске модуля {unitInfo_.Name}: ");
                  }
                });

            // Started is set before a delayed start has actually run. A start failure is only
            // logged.
            unitInfo_.State = UnitStates.Started;
          }
        }
        // Состояние модулей
        else
        {
          unit.Config = unitInfo_.Config;
          unit.Resources = unitInfo_.ResourceParameters;
          Program.Unit.SetUnitLinks(unitInfo_.GUID, unitInfo_.Links, false);

          // Modes not listed here leave the state Unloaded while the unit stays loaded.
          switch (unitInfo_.Mode)
          {
            // Модули деактивированы. Остановка с удалением
            case UnitModes.Deactivate:
              KillUnit(unitInfo_);
              break;

            // Модули остановлены
            case UnitModes.Stop:
              // The stop task is not awaited. The state changes to Loaded right away.
              unit.stop();
              unitInfo_.State = UnitStates.Loaded;

              break;

            // Модули активированы
            case UnitModes.Active:
              Task startWait = unit.start();

              if (bWaitStart)
                startWait.Wait();

              unitInfo_.State = UnitStates.Started;

              break;
          }
        }

        Program.Log("модуль {0} приведен в состояние {1}", unitInfo_.Name, unitInfo_.State);

        // A dynamic-unit reply held back by DynamicUnitResponse is sent once its unit reaches
        // Started, then dropped.
        if (AwaitingDynamicUnits.ContainsKey((UnitID)unitInfo_.GUID) && unitInfo_.State == UnitStates.Started)
        {
          Program.Unit.Send(AwaitingDynamicUnits[(UnitID)unitInfo_.GUID]);
          AwaitingDynamicUnits.Remove((UnitID)unitInfo_.GUID);
        }
      }
      catch (Exception exc)
      {
        // Обработка исключения
        var text = "*****ОШИБКА***** при загрузке " +
                   (moduleName != null ? $"сборки {moduleName}: " : $"модуля {unitInfo_.Name}: ");
        // The error is logged and not rethrown, so callers looping over units go on with the next
        // one.
        Program.CatchException(exc, text);
      }
    }

    // Выгрузка модуля
    private void KillUnit(UnitInfo unit_)
    {
      // Обнуление связей до отключения
      Program.Unit.SetUnitLinks(unit_.GUID, unit_.Links, true);

      // Поиск загруженного модуля
      if (LoadedUnits.ContainsKey(unit_.Id))
      {
        // Links are already reset above, before the unit is removed from the router and stopped,
        // and the stop is not awaited.
        if (Program.Router.Units.Contains(LoadedUnits[unit_.Id]))
        {
          // Выгрузка модуля из маршрутизатора
          Program.Router.remove(LoadedUnits[unit_.Id]);
        }

        // Загруженный модуль
        LoadedUnits[unit_.Id].stop();
        LoadedUnits.Remove(unit_.Id);
      }

      // The message is logged even when the unit was not loaded.
      Program.Log("модуль {0} выгружен", unit_.Name);
    }

    // Загрузка из локальной конфигурации
    private void LoadFromConf()
    {
      try
      {
        // Each unit's start is awaited here (bWaitStart true). The one-second pause lets states be
        // recorded before the host list is requested by machine name.
        Program.LogMethod();

        // Запуск модулей загруженных из локальной конфигурации
        UnitsInfo.sortUnits().ToList().ForEach(u => CheckUnitState(u, true));

        // Задержка для записи состояния модулей перед запуском маршрутизатора
        Task.Delay(1000).Wait();

        // Отправка сообщения с получением свежей конфигурации
        Program.Unit.SendServer(UnitmanMessages.GetUnitsForHost, System.Environment.MachineName);
      }
      catch (Exception exc)
      {
        // Обработка исключения отдельного модуля
        Program.CatchException(exc);
      }
    }

    // Обработка ответа на запрос о подключении юнита
    private void DynamicUnitResponse(ResultResponse msg_)
    {
      Program.LogMethod();

      // The reply is rebuilt as a SimpleMessage addressed to the server.
      var resp = new SimpleMessage(msg_);
      resp.Target = Unit.ServerID;

      // The reply goes at once on failure, on a missing or wrong id, or when the unit is already
      // running. Otherwise it waits in AwaitingDynamicUnits, where it replaces a reply already
      // waiting for the same id.
      if (!msg_.Success || msg_.Id == null || !(msg_.Id is UnitID) || UnitsInfo.Any(u => (UnitID)u.GUID == (UnitID)msg_.Id && u.State == UnitStates.Started))
      {
        Program.Unit.Send(resp);
      }
      else if (msg_.Id != null && msg_.Id is UnitID)
      {
        AwaitingDynamicUnits[(UnitID)msg_.Id] = resp;
      }
    }

    // Реакция на анонс
    private void AnnounceReceived(Announce msg_)
    {
      Program.Log("AnnounceReceived from address: {0}", msg_.HostIP);

      // The query is lazy and runs at the foreach. Units are matched by the announce target
      // against their GUID, and only loaded units implementing IAnnouce are notified.
      var units = UnitsInfo
        .Where(u => msg_.Message.Target.doesMatch(u.GUID) && LoadedUnits.ContainsKey(u.Id) && LoadedUnits[u.Id] is IAnnouce)
        .Select(u => LoadedUnits[u.Id] as IAnnouce);

      foreach (var unit in units)
      {
        try
        {
          unit.AnnounceReceived(msg_);
        }
        catch (Exception e)
        {
          Program.CatchException(e);
        }
      }
    }

    // Папки модулей
    private List<String> GetUnitFolders(RallavioAssemblyTypes type_)
    {
      // The System folder is added before User. CheckUnitState loads from the first folder, so it
      // uses System whenever that flag is set.
      var folders = new List<String>();

      // Без указания типа - папки всех типов
      if (type_ == default(RallavioAssemblyTypes))
        type_ = Enum.GetValues(typeof(RallavioAssemblyTypes)).Cast<RallavioAssemblyTypes>().Aggregate(default(RallavioAssemblyTypes), (seq, next) => seq | next);

      if (type_.HasFlag(RallavioAssemblyTypes.System))
        folders.Add(ServiceUnitsPath);

      if (type_.HasFlag(RallavioAssemblyTypes.User))
        folders.Add(UserUnitsPath);

      return folders;
    }

    // Путь к файлу внутри папки модулей
    private static String GetUnitFilePath(String unitFolder_, String fileName_)
    {
      // Ending the folder with a separator keeps neighbours such as "C:\app2" from passing the
      // prefix test for "C:\app".
      var folder = Path.GetFullPath(unitFolder_).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
      var path = Path.GetFullPath(Path.Combine(folder, fileName_));

      // For example, folder C:\app with name "..\a.dll" resolves to C:\a.dll, which lacks the
      // "C:\app\" prefix and is rejected. A rooted name is rejected the same way.
      if (!path.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
      {
        throw new Exception(String.Format("Файл {0} находится вне папки модулей.", fileName_));
      }

      return path;
    }

    // Папка системных модулей
    private String ServiceUnitsPath => Path.Combine(Directory.GetCurrentDirectory());

    // Папка пользовательских модулей
    private String UserUnitsPath => Path.Combine(Directory.GetCurrentDirectory(), "User");

    // Информация о модулях
    private List<UnitInfo> UnitsInfo => Program.Config.Units;
  }

  // Дополнительные функции UnitInfo
  internal static class UnitInfoExt
  {
    // Сортировка по очередности загрузки модулей
    internal static IEnumerable<UnitInfo> sortUnits(this IEnumerable<UnitInfo> units_)
    {
      // Сортировка по типу и классу
      return units_.OrderBy(ui => ui.Class != InfoClass.Database)
                   .ThenBy(ui => ui.Class == InfoClass.Tool)
                   .ThenBy(ui => ui.Class);
    }
  }
}
