using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace rallavio.unitman.client
{
	/// <summary>
	/// Настройки клиента: XML-файл рядом с exe. Нет файла - значения по умолчанию.
	/// </summary>
	[XmlRoot("UnitManClient")]
	public class Config
	{
		public static string FilePath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UnitManClient.settings.xml");

		// Порт AIP-маршрутизатора этого хоста
		public int AIPport { get; set; } = 7000;

		// Адрес и порт AIP-маршрутизатора сервера менеджера модулей
		public string ServerAddress { get; set; } = "127.0.0.1";
		public int ServerPort { get; set; } = 7001;

		public bool TraceLog { get; set; }

		// Задержка запуска модулей, мс
		public int StartDelay { get; set; } = 1000;

		// Не запрашивать более старые версии файлов, чем уже имеющиеся
		public bool SuppressDowngrade { get; set; }

		// Сервер не найден: модули запущены по локальным настройкам
		public bool IsOrphan { get; set; }

		public List<UnitInfo> Units { get; set; } = new List<UnitInfo>();

		static readonly XmlSerializer _serializer = new XmlSerializer(typeof(Config));

		public void Load()
		{
			if (!File.Exists(FilePath))
				return;
			Config loaded;
			using (var stream = File.OpenRead(FilePath))
				loaded = (Config)_serializer.Deserialize(stream);
			foreach (var prop in typeof(Config).GetProperties())
				if (prop.CanWrite)
					prop.SetValue(this, prop.GetValue(loaded));
			if (Units == null)
				Units = new List<UnitInfo>();
		}

		public void Save()
		{
			lock (_serializer)
				using (var stream = File.Create(FilePath))
					_serializer.Serialize(stream, this);
		}
	}
}
