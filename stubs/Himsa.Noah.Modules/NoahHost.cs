// Stand-in for the Noah system's host side: the one in-memory Noah of the process. Only tests
// and the example call it. Not the real Noah.
using System.Collections.Generic;

namespace Himsa.Noah.Modules
{
    public static class NoahHost
    {
        public static List<RegistrationData> Modules { get; } = new List<RegistrationData>();

        public static List<ModuleAPI> Connected { get; } = new List<ModuleAPI>();

        /// <summary>
        /// The patient the user picks in Noah's patient picker; null when the user cancels.
        /// </summary>
        public static Patient PatientToPick { get; set; }

        public static LaunchInfo Launch { get; set; } = new LaunchInfo();

        /// <summary>
        /// Noah closing: each connected module that accepts is told CLOSE.
        /// </summary>
        public static void Close()
        {
            foreach (ModuleAPI module in Connected.ToArray())
            {
                if (module.Handler.AcceptToDisconnect())
                {
                    module.EventPublisher.Raise(module, NotificationType.CLOSE);
                }
            }
        }

        /// <summary>
        /// Noah switching the open patient, when every connected module's handler agrees: a
        /// module that follows patient switches gets the patient and SWITCH_PATIENT, any other
        /// is told CLOSE.
        /// </summary>
        public static bool SwitchPatient(Patient patient)
        {
            foreach (ModuleAPI module in Connected)
            {
                if (!module.Handler.CanSwitchPatient())
                {
                    return false;
                }
            }
            foreach (ModuleAPI module in Connected.ToArray())
            {
                if (module.FollowPatientSwitch)
                {
                    module.CurrentPatient = patient;
                    module.EventPublisher.Raise(module, NotificationType.SWITCH_PATIENT);
                }
                else
                {
                    module.EventPublisher.Raise(module, NotificationType.CLOSE);
                }
            }
            return true;
        }
    }
}
