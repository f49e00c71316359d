/*
 * Exchanges XML elements over a TCP connection. Incoming bytes arrive through a chain of
 * asynchronous reads; they are buffered, split at zero bytes, parsed and put into In, and a null
 * in In signals that the connection closed or failed. Outgoing elements are drained from Out by a
 * send task, and each new item extends that task with a continuation, so messages leave in queue
 * order.
 */
#region USING

using System;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Xml.Linq;

#endregion

namespace rallavio.utils
{
	public class XtcpClient : IDisposable
	{
		public TcpClient						Client						{	get { return _tcp; }	}
		public IReadOnlyQueue<XElement>			In							{	get { return _queIn; }	}
		public IWriteOnlyQueue<XElement>		Out							{	get { return _queOut; }	}

		SafeQueue<XElement>						_queIn;
		SafeQueue<XElement>						_queOut;				
		TcpClient								_tcp;
		/// <summary>
		/// This buffer takes each read of up to 4096 bytes and is reused by every BeginRead.
		/// </summary>
		byte[]									_arbtBuffer;
		/// <summary>
		/// Keeps bytes whose terminator has not yet arrived, so a frame split across packets is
		/// joined on a later read.
		/// </summary>
		byte[]									_arbtStream;
		NetworkStream							_stream;
		Task									_taskSend;
		CancellationTokenSource					_cancel;

		public XtcpClient(TcpClient tcp_)
		{
			Debug.Assert(tcp_ != null);
			
			_tcp = tcp_;

			_queIn = new SafeQueue<XElement>();
			_queOut = new SafeQueue<XElement>();

			_arbtBuffer = new byte[4096];
			_arbtStream = new byte[] {};

			_stream = _tcp.GetStream();
			_stream.BeginRead(_arbtBuffer, 0, _arbtBuffer.Length, onRead, _tcp);

			_cancel = new CancellationTokenSource();
			_taskSend = Task.Factory.StartNew(doSend, _cancel.Token);
			_queOut.WhenEnqueued += onEnqueued;
		}

		void doSend()
		{
			XElement xml;
			// Dequeue(0) ends this pass at the first null; the next enqueue schedules another
			// pass.
			while ((xml = _queOut.Dequeue(0)) != null)
			{
				try
				{
					// A write that throws is ignored, so that element is lost and sending
					// continues.
					var arbt = Encoding.UTF8.GetBytes(xml.ToString()).append(1);
					_stream.Write(arbt, 0, arbt.Length);
				}
				catch (Exception)
				{
					;
				}
			}
		}

		void onEnqueued(XElement xml_)
		{
			// назначаем продолжение отправок предыдущей задаче, чтобы сообщения посылались в том порядке, как ставятся в очередь
			_taskSend = _taskSend.ContinueWith(
				task =>
				{
					doSend();
				}, _cancel.Token);
		}

		void onRead(IAsyncResult ar_)
		{
			var tcp = ar_.AsyncState as TcpClient;

			int nCount = 0;
			try
			{
				nCount = _stream.EndRead(ar_);
				// Zero bytes: the peer closed the line, reported like a failed read.
				if (nCount == 0) _queIn.Enqueue(null);
			}
			catch (Exception)
			{
				_queIn.Enqueue(null);
			}
			// After a close or a failure no new read is started.
			if (nCount == 0) return;

			// цикл по элементам передаваемым с пакетом
			_arbtStream = _arbtStream.append(_arbtBuffer, nCount);
			// For example, buffered bytes "<a/>" 0 "<b" produce one element <a/>, and "<b" waits
			// for more data.
			int nIndex = _arbtStream.indexOf(0);
			while (nIndex != -1)
			{
				try
				{
					// A frame that fails to parse is silently skipped.
					var xml = XElement.Parse(Encoding.UTF8.GetString(_arbtStream, 0, nIndex));
					_queIn.Enqueue(xml);
				}
				catch (Exception)
				{
					;
				}

				// The frame and its terminator are removed before the next search.
				_arbtStream = _arbtStream.mid(nIndex + 1);
				nIndex = _arbtStream.indexOf(0);
			}

			// необходимо заново установить прослушивание входящих данных
			try
			{
				_stream.BeginRead(_arbtBuffer, 0, _arbtBuffer.Length, onRead, tcp);
			}
			catch (Exception)
			{
				_queIn.Enqueue(null);
			}
		}

		public void Dispose()
		{
			// Cancelling prevents continuations that have not yet started, but it does not
			// interrupt a doSend that is already running.
			_cancel.Cancel();
			try
			{
				_stream.Close();
			}
			catch (Exception)
			{
				;
			}
		}
	}
}
