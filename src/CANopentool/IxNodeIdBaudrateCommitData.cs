/*
 * Holds the settings and progress of one node ID and baud rate commit: device ID, baud rate and
 * its index, node ID, pin mask, whether input pins give the node ID, plus a status and status
 * text. Callback hands the object itself to ViewCallback. ErrorCallback records an error first and
 * then calls Callback, so the view sees the error already stored.
 */
using System;
using System.Runtime.CompilerServices;

namespace CANopentool
{
	internal class IxNodeIdBaudrateCommitData
	{
		private uint m_deviceIdCANopen;

		private int m_baudrate;

		private int m_baudrateIndex;

		private bool m_usingInputPinsForNodeId;

		private int m_nodeId;

		private int m_nodeIdPinMask;

		/// <summary>
		/// Nullable, and null until a value is set.
		/// </summary>
		private int? m_nodeIdFromUnit;

		private Action<object> m_viewCallback;

		private Action<object> m_mainCallback;

		public uint DeviceIdCANopen
		{
			get
			{
				return m_deviceIdCANopen;
			}
			set
			{
				m_deviceIdCANopen = value;
			}
		}

		public int Baudrate
		{
			get
			{
				return m_baudrate;
			}
			set
			{
				m_baudrate = value;
			}
		}

		public int BaudrateIndex
		{
			get
			{
				return m_baudrateIndex;
			}
			set
			{
				m_baudrateIndex = value;
			}
		}

		public bool UsingInputPinsForNodeId
		{
			get
			{
				return m_usingInputPinsForNodeId;
			}
			set
			{
				m_usingInputPinsForNodeId = value;
			}
		}

		public int NodeId
		{
			get
			{
				return m_nodeId;
			}
			set
			{
				m_nodeId = value;
			}
		}

		public int NodeIdPinMask
		{
			get
			{
				return m_nodeIdPinMask;
			}
			set
			{
				m_nodeIdPinMask = value;
			}
		}

		public int? NodeIdFromUnit
		{
			get
			{
				return m_nodeIdFromUnit;
			}
			set
			{
				m_nodeIdFromUnit = value;
			}
		}

		public Action<object> ViewCallback
		{
			get
			{
				return m_viewCallback;
			}
			set
			{
				m_viewCallback = value;
			}
		}

		public Action<object> MainCallback
		{
			get
			{
				return m_mainCallback;
			}
			set
			{
				m_mainCallback = value;
			}
		}

		public IxNodeIdBaudrateCommitStatus Status
		{
			get
			{
				return m_status;
			}
			set
			{
				m_status = value;
			}
		}

		public string StatusText
		{
			get
			{
				return m_statusText;
			}
			set
			{
				m_statusText = value;
			}
		}

		public string HwIdTag
		{
			get
			{
				// Marks a node ID taken from input pins with "*", which SummaryStr puts in front,
				// for example "*NodeId=5,Baudrate=...".
				if (!UsingInputPinsForNodeId)
				{
					return "";
				}
				return "*";
			}
		}

		public string SummaryStr
		{
			get
			{
				return string.Format("{0}NodeId={1},Baudrate={2}, BaudrateIndex={3}, Status={4}", HwIdTag, NodeId, Baudrate, BaudrateIndex, Status);
			}
		}

		/// <summary>
		/// A new object starts in FirstCommunicationInitiative until Status is set.
		/// </summary>
		private IxNodeIdBaudrateCommitStatus m_status = IxNodeIdBaudrateCommitStatus.FirstCommunicationInitiative;

		private string m_statusText = string.Empty;

		public override string ToString()
		{
			return SummaryStr;
		}

		public void Callback()
		{
			// The null-conditional call does nothing when no view callback is set.
			ViewCallback?.Invoke(this);
		}

		public void ErrorCallback(string errorText)
		{
			// Status and text are set before Callback so the view receives the error state.
			Status = IxNodeIdBaudrateCommitStatus.Error;
			StatusText = errorText;
			Callback();
		}

		public static void BasicImplTest()
		{
			IxNodeIdBaudrateCommitData ixNodeIdBaudrateCommitData = new IxNodeIdBaudrateCommitData
			{
				Baudrate = 7,
				BaudrateIndex = 9,
				NodeId = 0,
				UsingInputPinsForNodeId = true
			};
		}
	}
}
