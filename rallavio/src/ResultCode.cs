/*
 * Codes the outcome of database requests; each member carries a Russian Description text meant for
 * display to the user.
 */
#region USING
using System.ComponentModel;
using System.Xml.Serialization;
#endregion

namespace rallavio
{
	///<summary>
	///кодирование результата запросов к базам
	///</summary>
	public enum ResultCode : int
	{
		[Description("Ошибка БД")]													Unknown				= -1,
		[Description("Отмена")]														Cancelled			= -2,
		[Description("OK")]															OK					= 0,
		/// <summary>
		/// Members after OK are numbered implicitly from 1 (NoSession = 1 through NoConnection =
		/// 10), so inserting or reordering entries here shifts their numeric values.
		/// </summary>
		[Description("Сессия не найдена")]											NoSession,
		[Description("Нет доступа")]												NoAccess,
		[Description("Не передан ни один из идентификаторов пользователя")]			NoUserID,
		[Description("Пользователь не найден")]										NoUser,
		[Description("Пароль не совпал")]											WrongPassword,
		[Description("Повторяется имя базы данных")]								DuplicateDBname,
		[Description("Некорректный параметр")]										IncorrectParameter,
		[Description("Запись не найдена")]											NoRecordFound,
		[Description("Имя уже используется")]										NameInUse,
		[Description("Не удалось установить соединение с БД")]						NoConnection,
	}
}
