// Stand-in for the Noah system's module API, written from what NoahDll calls: one in-memory
// Noah for the whole process, whose host side is NoahHost. Not the real Noah.
using System;

namespace Himsa.Noah.Modules
{
    /// <summary>
    /// What Noah asks of a connected module.
    /// </summary>
    public interface ICallbackHandler
    {
        bool AcceptToDisconnect();

        bool CanSwitchPatient();
    }

    public enum ConnectRes
    {
        Connected = 0,
        NotRegistered = 1
    }

    public enum NotificationType
    {
        CLOSE,
        SWITCH_PATIENT,
        SWITCH_PATIENT_NEXT
    }

    public class NotifyEventArgs : EventArgs
    {
        public NotifyEventArgs(NotificationType notification)
        {
            Notification = notification;
        }

        public NotificationType Notification { get; private set; }
    }

    public class EventPublisher
    {
        public event EventHandler Notify;

        internal void Raise(object sender, NotificationType notification)
        {
            EventHandler notify = Notify;
            if (notify != null)
            {
                notify(sender, new NotifyEventArgs(notification));
            }
        }
    }

    /// <summary>
    /// How Noah started the module; NoahHost.Launch holds it.
    /// </summary>
    public class LaunchInfo
    {
        public int? ModuleId { get; set; }

        public bool Print { get; set; }

        public string Action { get; set; }

        public string IMCClient { get; set; }
    }

    /// <summary>
    /// One module's link to Noah.
    /// </summary>
    public class ModuleAPI
    {
        private readonly EventPublisher eventPublisher = new EventPublisher();

        /// <summary>
        /// The Noah module ID this ModuleAPI is connected under.
        /// </summary>
        public int ModuleId { get; private set; }

        internal ICallbackHandler Handler { get; private set; }

        /// <summary>
        /// Connect's third argument, kept as given; nothing here reads it.
        /// </summary>
        internal bool Flag { get; private set; }

        /// <summary>
        /// Connect's last argument: true keeps the module on a patient switch, false closes it.
        /// </summary>
        internal bool FollowPatientSwitch { get; private set; }

        public Patient CurrentPatient { get; internal set; }

        public EventPublisher EventPublisher
        {
            get
            {
                return eventPublisher;
            }
        }

        /// <summary>
        /// The current patient's session of today, added on first use.
        /// </summary>
        public Session CurrentSession
        {
            get
            {
                if (CurrentPatient == null)
                {
                    throw new InvalidOperationException("No patient is open.");
                }
                foreach (Session session in CurrentPatient.Sessions)
                {
                    if (session.CreateDate.Date == DateTime.Today)
                    {
                        return session;
                    }
                }
                Session today = new Session { CreateDate = DateTime.Now };
                CurrentPatient.Sessions.Add(today);
                return today;
            }
        }

        public LaunchInfo GetLaunchInfo()
        {
            return NoahHost.Launch;
        }

        /// <summary>
        /// Connects a registered module whose Noah module ID, ManufacturerId * 65536 +
        /// ManufacturerModuleId, is moduleId.
        /// </summary>
        public ConnectRes Connect(int moduleId, ICallbackHandler handler, bool flag, bool followPatientSwitch)
        {
            foreach (RegistrationData module in NoahHost.Modules)
            {
                if (module.ManufacturerId * 65536 + module.ManufacturerModuleId == moduleId)
                {
                    ModuleId = moduleId;
                    Handler = handler;
                    Flag = flag;
                    FollowPatientSwitch = followPatientSwitch;
                    if (!NoahHost.Connected.Contains(this))
                    {
                        NoahHost.Connected.Add(this);
                    }
                    return ConnectRes.Connected;
                }
            }
            return ConnectRes.NotRegistered;
        }

        public void Disconnect()
        {
            NoahHost.Connected.Remove(this);
        }

        /// <summary>
        /// Opens the patient the user picks in Noah's picker, NoahHost.PatientToPick; ids is not
        /// read. result is -1 when the picker was cancelled and 1 when a patient is already open.
        /// </summary>
        public bool SetPatientByInfo(int[] ids, out int result)
        {
            if (CurrentPatient != null)
            {
                result = 1;
                return false;
            }
            if (NoahHost.PatientToPick == null)
            {
                result = -1;
                return false;
            }
            CurrentPatient = NoahHost.PatientToPick;
            result = 0;
            return true;
        }
    }
}
