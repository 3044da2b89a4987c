/*
 * Defines a base device type whose operations are virtual no-ops that subclasses override, plus a
 * set of static events through which any device reports progress and results. Callers subscribe
 * once to the static events and then call operations such as FindDevice, Upload or Live on a
 * concrete device. A subclass raises events through the protected On... helpers. Exam type,
 * version history and serial number live in static fields, so every instance shares them.
 */
using System;
using System.Collections;

namespace Device
{
	/// <summary>
	/// Base class for device
	/// </summary>
	public class DeviceInterface
	{
#region delegates

		/// <summary>
		/// The events are static, so a handler added here receives events raised by every instance
		/// of every subclass; the sender argument identifies the raising instance.
		/// </summary>
		public static event EventHandler<EventArgs> DeviceEvent;

		/// <summary>
		/// Each On... helper raises its matching static event with this instance as sender and does
		/// nothing when no handler is attached; subclasses may override to add work before or after
		/// raising.
		/// </summary>
		protected virtual void OnDeviceEvent(EventArgs e)
		{
			if (DeviceEvent != null)
			{
				DeviceEvent(this, e);
			}
		}

		public static event EventHandler<EventArgs> MessageEvent;

		protected virtual void OnMessageEvent(EventArgs e)
		{
			if (MessageEvent != null)
			{
				MessageEvent(this, e);
			}
		}

		public static event EventHandler<EventArgs> XmlDataEvent;

		protected virtual void OnXmlDataEvent(EventArgs e)
		{
			if (XmlDataEvent != null)
			{
				XmlDataEvent(this, e);
			}
		}
                
        public static event EventHandler<EventArgs> VersionHistoryEvent;
        
        protected virtual void OnVersionHistoryEvent(EventArgs e)
		{
			if ( VersionHistoryEvent != null )
			{
				VersionHistoryEvent(this, e);
			}
		}

		public static event EventHandler<EventArgs> InstalledModulesEvent;

		protected virtual void OnInstalledModulesEvent(EventArgs e)
		{
			if ( InstalledModulesEvent != null )
			{
				InstalledModulesEvent(this, e);
			}
		}
		
		public static event EventHandler<EventArgs> CalibrationEvent;
        
        protected virtual void OnCalibrationEvent(EventArgs e)
        {
            if (CalibrationEvent != null)
            {
                CalibrationEvent(this, e);
            }
        }

	    public static event EventHandler<EventArgs> PatientEvent;
        
        protected virtual void OnPatientEvent(EventArgs e)
        {
            if (PatientEvent != null)
            {
                PatientEvent(this, e);
            }
        }
        
		public static event EventHandler<EventArgs> LivePointEvent;

		protected virtual void OnLivePointEvent(EventArgs e)
		{
			if (LivePointEvent != null)
			{
				LivePointEvent(this, e);
			}
		}
		
		public static event EventHandler<EventArgs> BreathingStableEvent;

		protected virtual void OnBreathingStableEvent(EventArgs e)
		{
			if(BreathingStableEvent != null)
			{
				BreathingStableEvent(this, e);
			}
		}

		public static event EventHandler<EventArgs> IdExceededMaxLength;
        
		protected virtual void OnIdExceededMaxLength(EventArgs e)
		{
			if (IdExceededMaxLength != null)
			{
				IdExceededMaxLength(this, e);
			}
        }

		public static event EventHandler<EventArgs> NumberOfKernelSegsDownloadEvent;

		protected virtual void OnNumberOfKernelSegsDownloadEvent(EventArgs e)
		{
			if ( NumberOfKernelSegsDownloadEvent != null )
			{
				NumberOfKernelSegsDownloadEvent(this, e );
			}
		}

		public static event EventHandler<EventArgs> NumberOfModuleFileSegmentsEvent;

		protected virtual void OnNumberOfModuleFileSegmentsEvent(EventArgs e)
		{
			if ( NumberOfModuleFileSegmentsEvent != null )
			{
				NumberOfModuleFileSegmentsEvent(this, e );
			}
        }

		public static event EventHandler<EventArgs> NumberOfModuleFileEvent;

		protected virtual void OnNumberOfModuleFileEvent(EventArgs e)
		{
			if ( NumberOfModuleFileEvent != null )
			{
				NumberOfModuleFileEvent(this, e );
			}
		}

		public static event EventHandler<EventArgs> CurrentFileName;

		protected virtual void OnCurrentFileName(EventArgs e)
		{
			if( CurrentFileName != null )
			{
				CurrentFileName(this, e );
			}
		}
#endregion // End of delegates

		/// <summary>
		/// Returns false here, so a device type that does not override this reports that no device
		/// was found.
		/// </summary>
		public virtual bool FindDevice ( string port , int baud )
		{
			return  false;
		}

		/// <summary>
		/// The operation methods in this class return without doing anything, so calling one that a
		/// subclass has not overridden silently has no effect and raises no event.
		/// </summary>
		public virtual void Upload(string port, int baud, int moduleNum)
		{
			return;
        }

		public virtual void UploadAll(string port, int baud, int moduleNum)
		{
			return;
        } // End of template method UploadAll

		public virtual void UploadSingle( string port, int baud, string id,
			int uploadMethod, int moduleNum )
		{
            return;
		}// End function UploadSingle

		public virtual void Live(string port, int baud, int typeTest)
		{
			return ;
        }// End of template method Live

        /// <summary>
        /// These static fields back the instance properties below, so setting ExamType or
        /// VersionHistory through one device changes what all other devices report.
        /// </summary>
        private static DeviceFactory.EExamType examType;
		/// <summary>
		/// Starts as an empty list rather than null; the VersionHistory setter can replace it with
		/// any value, including null.
		/// </summary>
		private static ArrayList _versionHistory = new ArrayList ();

		public virtual void DeviceConfig ( string port , int baud , string data )
		{
			return;
        } // End of DeviceConfig

		public virtual void DownloadTodayList(string port, int baud, string data)
		{
			return;
        }

		public virtual void Calibration(string port, int baud, int manoeuvreType)
		{
			return;
        }

		/// <summary>
		/// UInt64 is not a CLS-compliant type, so the attribute marks this member as such; the base
		/// returns 0.
		/// </summary>
		[CLSCompliant(false)]
		public virtual UInt64 GetCapabilities()
		{
			UInt64 capabilities = 0;
			return capabilities;
        }

		/// <summary>
		/// Static, so GetSerialNumber reads and writes one value shared by all instances unless a
		/// subclass overrides the property.
		/// </summary>
		private static long serialNumber;

		public virtual long GetSerialNumber 
		{
			get 
			{
				return serialNumber;
			}
			set 
			{
				serialNumber = value;
			}
        }

		public virtual DeviceFactory.EExamType ExamType
		{
			get { return examType; }
			set { examType = value; }
		}

		/// <summary>
		/// Internal, so only code in this assembly can read or replace the shared list.
		/// </summary>
		internal virtual ArrayList VersionHistory
		{
			get { return _versionHistory; }
			set { _versionHistory = value; }
		}

		/// <summary>
		/// The cancel methods are no-ops here; a subclass that runs work in the background must
		/// override them for cancellation to take effect.
		/// </summary>
		public virtual void LiveCancel ()
		{
			return ;
		}

		public virtual void UploadCancel()
		{
			return ;
		}

		public virtual void DownloadCancel ()
		{
			return ;
		} 
		public virtual void SynchroniseClock ( string port , int baud )
		{
			return ;
		} 

		public virtual void GetModulesAndHistory ( string sPort , int iBaud )
		{
			return ;   
		}

		public virtual void UpgradeDevice ( bool bKernel, bool bFormatUnit, bool bSetRTC ,
			string sUpgradePath , string sPort , int iBaud )
		{
			return ;
		}

		/// <summary>
		/// Returns false by default, meaning the device was not set unless a subclass overrides
		/// this.
		/// </summary>
		internal virtual bool SetDeviceManually ( string sDeviceName, string sPort , int iBaud )
		{
			return false;
        }
	}
}
