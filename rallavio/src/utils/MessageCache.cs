#region USING

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

#endregion

namespace rallavio.utils
{
	/// <summary>
	/// Handlers also receive the cache, so one handler can serve several caches.
	/// </summary>
	public delegate void CacheItemEventHandler(IMessageCache cache_, ICacheItem item_);

	public interface ICacheItem
	{
		byte[]					Data			{ get; }
		int						Offset			{ get; }
		int						Bytes			{ get; }
		int						TTL				{ get; }
		/// <summary>
		/// Readers should wait on this before reading Data.
		/// </summary>
		WaitHandle				IsWritten		{ get; }		// готовность файла к чтениию
		WaitHandle				IsExpired		{ get; }		// истечение срока жизни
	}

	public interface IMessageCache : IDisposable
	{
		string					BasePath		{ get; }
		int						MaxItemBytes	{ get; }
		int						MaxItemCount	{ get; }
		IEnumerable<ICacheItem>	Items			{ get; }

		/// <summary>
		/// Returns the stored item, whose IsWritten and IsExpired handles track its state.
		/// </summary>
		ICacheItem		add(byte[] arbtData_, int nOffset_ = 0, int nBytes_ = 0);
		void			free(ICacheItem item_);			// чтобы можно было отметить как выгружен (и вести статистику), если ссылка не сохранилась
		void			drop();							// очищает хэш и не удаляет файлы
		void			delete();						// очищает хэш и удаляет файлы сохранения

		event CacheItemEventHandler WhenItemCached;
		event CacheItemEventHandler WhenItemExpired;
	}
}
