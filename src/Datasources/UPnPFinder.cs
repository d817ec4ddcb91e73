using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;

using UPNPAVTOOLKITlib;
using UPNPLib;

namespace MediaController.Datasources
{
	/// <summary>
	/// Encapsulates code to retrieve devices from UPnP.
	/// </summary>
	class UPnPFinder : IDisposable, UPNPLib.IUPnPDeviceFinderCallback, UPNPLib.IUPnPDeviceFinderAddCallbackWithInterface
	{
		/// <summary>
		/// Delegate used by finder callback.
		/// </summary>
		/// <param name="lFindData">Callback ID.</param>
		/// <param name="pDevice">Returned device.</param>
		/// <param name="guidInterface">Unknown?</param>
		public delegate void UPnPDeviceAdded(int lFindData, UPnPDevice pDevice, ref Guid guidInterface);
		/// <summary>
		/// Delegate used by finder callback.
		/// </summary>
		/// <param name="lFindData">Callback ID.</param>
		/// <param name="bstrUDN">Device UDN.</param>
		public delegate void UPnPDeviceRemoved(int lFindData, string bstrUDN);

		/// <summary>
		/// Created on the first Find and reused by every later Find, so the request headers and
		/// address family are set only once.
		/// </summary>
		private IUPnPDeviceFinder m_serverFinder = null;

		private UPnPDeviceRemoved deviceRemovedCallback;
		private UPnPDeviceAdded deviceAddedCallback           ;

		/// <summary>
		/// Every find id started since the last CancelFind.
		/// </summary>
		private List<int> m_lFindList;

		/// <summary>
		/// Cancel previously requested find operation(s).
		/// </summary>
		public void CancelFind(string type)
		{
			// Cancels every recorded id, whatever type started it, then forgets them all. Nothing
			// happens when no finder exists.
			if (m_lFindList.Count > 0)
			{
				if (m_serverFinder != null)
				{
					foreach (var id in m_lFindList)
					{
						m_serverFinder.CancelAsyncFind(id);
					}
					m_lFindList.Clear();
				}
			}
		}

		
		/// <summary>
		/// Search for UPnP devices
		/// </summary>
		/// <param name="type">device type.</param>
        /// <param name="deviceAdded">Client callback for when device is found.</param>
		/// <param name="deviceRemoved">Client callback for when device is removed.</param>

		public void Find(string type, UPnPDeviceAdded deviceAdded, UPnPDeviceRemoved deviceRemoved)
		{

            // All running finds share these callbacks, so each Find replaces them for the earlier
            // finds too.
            deviceAddedCallback = deviceAdded;
			deviceRemovedCallback = deviceRemoved;

            try
			{
				if (m_serverFinder == null)
				{
					m_serverFinder = new UPnPDeviceFinderClass();

					var header = (IUPnPHttpHeaderControl)m_serverFinder;
					// UserAgentを追加
					header.AddRequestHeaders("User-Agent: DLNADOC/1.50\r\n");
					IUPnPAddressFamilyControl afControl = (IUPnPAddressFamilyControl)m_serverFinder;
					// IPv4アドレスを使用するように制御
					afControl.SetAddressFamily(1);

				}
				// The id is recorded only after StartAsyncFind returns, so a find that fails to
				// start is never cancelled later.
				int lFindData = m_serverFinder.CreateAsyncFind(type, 0, this);
				m_serverFinder.StartAsyncFind(lFindData);
				m_lFindList.Add(lFindData);

			}

			// Cast any COM errors to a SystemException...
			catch (SystemException)
			{
				// After a COM failure the finder is released, and the next Find builds a new one
				// with fresh headers.
				if (m_serverFinder != null)
				{
					if (Marshal.IsComObject(m_serverFinder))
						Marshal.ReleaseComObject(m_serverFinder);
					m_serverFinder = null;
				}
			}
		}

		#region IDisposable Members

		/// <summary>
		/// Dispose of UPnPFinder resources.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		bool disposed = false;
		/// <summary>
		/// Dispose of resources.
		/// </summary>
		/// <param name="disposing">True if disposing.</param>
		/// <remarks>public for DebugUPNP use</remarks>
		public void Dispose(bool disposing)
		{
			// The disposed flag makes repeated calls do nothing. The finalizer path (false)
			// releases the COM object but leaves the callbacks in place.
			if (disposed == false)
			{
				if (disposing)
				{
					// Every find still recorded is cancelled, so none reports after this; the
					// type is not needed for that.
					CancelFind(null);

					deviceAddedCallback      = null;
					deviceRemovedCallback    = null;
				}

				if (m_serverFinder != null && Marshal.IsComObject(m_serverFinder))
				{
					Marshal.ReleaseComObject(m_serverFinder);
				}

				m_serverFinder = null;
				disposed = true;
			}
		}
		~UPnPFinder()
		{
			Dispose(false);
		}

		#endregion

		#region IUPnPDeviceFinderCallback Members

		/// <summary>
		/// Callback from UPnP native code when a device is found.
		/// </summary>
		/// <param name="lFindData">Find ID.</param>
		/// <param name="pDevice">Returned device.</param>
        public void DeviceAdded(int lFindData, UPnPDevice pDevice)
		{
		}

		private void ProcessDeviceAdded(int lFindData, UPnPDevice pDevice, Guid pguidInterface)
		{
			// Without a WPF application, the added device is dropped. Off the UI thread, the call
			// is queued through DeviceAddedWithInterface and re-enters here on the dispatcher
			// thread.
			if (Application.Current != null)
			if (Application.Current.Dispatcher.CheckAccess())
			{
				if (deviceAddedCallback != null) deviceAddedCallback.Invoke(lFindData, pDevice, ref pguidInterface);
			}
			else
			{
				if (Application.Current != null)
				{
					Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
						  new UPnPDeviceAdded(DeviceAddedWithInterface), lFindData, pDevice, pguidInterface);
				}
			}
		}

		#endregion

		#region IUPnPDeviceFinderAddCallbackWithInterface

		/// <summary>
		/// Every device-added notification is handled through this interface method.
		/// </summary>
		public void DeviceAddedWithInterface(int lFindData, UPnPDevice pDevice, ref Guid pguidInterface)
		{
			ProcessDeviceAdded(lFindData, pDevice, pguidInterface);
		}

		#endregion

		#region IUPnPDeviceFinderCallback Members

		private void ProcessDeviceRemoved(int lFindData, string bstrUDN)
		{
			// Removal follows the same dispatcher rule. An InvalidOperationException is answered
			// by queuing the call once more through BeginInvoke.
			if (Application.Current != null)
			try
			{
				if (Application.Current.Dispatcher.CheckAccess())
				{
					if (deviceRemovedCallback != null) deviceRemovedCallback.Invoke(lFindData, bstrUDN);
				}
				else
				{
					if (Application.Current != null)
					Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new UPnPDeviceRemoved(DeviceRemoved), lFindData, bstrUDN);
				}
			}
			catch (System.InvalidOperationException ){
				//不具合対応　2012/08/07
				//InvalidOperationExceptionが発生することがある。何回かトライすると成功
				//VerifyAccessが失敗する。無効なスレッドからアクセスされました。
				//失敗したときは既定の回数（だいたい1回）再度試すことで回避する。
				Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new UPnPDeviceRemoved(DeviceRemoved), lFindData, bstrUDN);
			}
		}

		/// <summary>
		/// Callback from UPnP native code when a device is removed.
		/// </summary>
		/// <param name="lFindData">Find ID.</param>
		/// <param name="bstrUDN">Device UDN.</param>
		public void DeviceRemoved(int lFindData, string bstrUDN)
		{
			ProcessDeviceRemoved(lFindData, bstrUDN);
		}
		/// <summary>
		/// No action: finds keep reporting changes until cancelled.
		/// </summary>
		public void SearchComplete(int lFindData)
		{
			
		}

		#endregion

		public UPnPFinder()
		{
			// No-op delegates let callbacks that arrive before Find is called do nothing.
			deviceRemovedCallback = new UPnPDeviceRemoved((lf, udn) => { return; });
			deviceAddedCallback = new UPnPDeviceAdded((int lf, UPnPDevice pd, ref Guid gi) => { return; });
			m_lFindList = new List<int>();
		}
	}
}
