/*
 * Wraps a connected TcpClient so XML messages travel through two queues. A background task parses
 * incoming UTF-8 XML fragments into elements for In. Elements placed on Out are written to the
 * stream with an XML declaration, in queue order. Dispose cancels the token and closes the stream.
 */
#region USING

using System;
using System.Text;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Xml;
using System.Xml.Linq;

#endregion

namespace rallavio.utils
{
	///<summary>
	///поключение с целью для получения XML-ответов
	///внимание! нельзя завершить задачу на ожидании в Dequeue!
	///</summary>
	public class XtcpClientEx : IDisposable
	{
		public TcpClient						Client						{	get { return _tcp; }	}
		public IReadOnlyQueue<XElement>			In							{	get { return _queIn; }	}
		public IWriteOnlyQueue<XElement>		Out							{	get { return _queOut; }	}

		SafeQueue<XElement>						_queIn;
		SafeQueue<XElement>						_queOut;				
		TcpClient								_tcp;
		NetworkStream							_stream;
		Task									_taskSend;
		CancellationTokenSource					_cancel;

		public XtcpClientEx(TcpClient tcp_)
		{
			Debug.Assert(tcp_ != null);
			
			_tcp = tcp_;

			_queIn = new SafeQueue<XElement>();
			_queOut = new SafeQueue<XElement>();

			_stream = _tcp.GetStream();
			_cancel = new CancellationTokenSource();

			// получение сообщений
			Task.Factory.StartNew(
				() =>
				{
					using (var sr = new StreamReader(_stream, Encoding.UTF8))
					using (var xr = XmlReader.Create(sr, new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Fragment }))
					{
						try
						{
							for (;;)
                            {
								_cancel.Token.ThrowIfCancellationRequested();
								xr.MoveToContent();				// скипает корневые элементы после declaration
								// ReadSubtree limits loading to the current element, so each
								// XDocument holds exactly one message.
								var xml = XDocument.Load(xr.ReadSubtree());
								_queIn.Enqueue(xml.Root);
								xr.Read();						// за пределы прочитанного элемента, к следующему сообщению
							}
						}
						catch
						{
							// Null on In marks the end of reading, whether caused by cancellation,
							// a closed stream or malformed XML.
							_queIn.Enqueue(null);
						}
					}
				}, _cancel.Token);

			// отсылка сообщений
			_taskSend = Task.Factory.StartNew(doSend, _cancel.Token);
			// Subscribed only after _taskSend exists, because onEnqueued chains each new send run
			// onto it.
			_queOut.WhenEnqueued += onEnqueued;
		}

		void doSend()
		{
			XElement xml;
			// The loop ends once Dequeue(0) yields null, so each run sends what is queued and then
			// returns.
			while ((xml = _queOut.Dequeue(0)) != null)
			{
				try
				{
					var xdoc = new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), xml);
					var arbt = Encoding.UTF8.GetBytes(xdoc.ToString());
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

		public void Dispose()
		{
			// Cancelling skips continuations that have not started yet. Closing the stream makes a
			// blocked read throw, which ends the receive loop.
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
