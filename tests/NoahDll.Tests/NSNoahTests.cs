using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Himsa.Noah.Modules;
using Newtonsoft.Json.Linq;
using NoahDll;
using Xunit;

// The Noah stand-in is one store for the process, and NSNoah writes Audiogram.xml in the current
// folder: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NoahDll.Tests
{
    public class NSNoahTests
    {
        /// <summary>
        /// Holds three threshold curves. The right side has an insert-phone curve (1000 Hz at 90)
        /// and an air-conductor curve (500 Hz at 20, 1000 Hz at 30). The left side has an
        /// insert-phone curve (2000 Hz at 45). SelectClientGivesThePatientAsJson expects right
        /// A1000 to be 30, so the right side's values come from the air-conductor curve and not
        /// from the insert phone.
        /// </summary>
        private const string AudiogramXml =
            "<Audiogram xmlns=\"http://www.himsa.com/Measurement/Audiogram\">"
            + "<ToneThresholdAudiogram><AudMeasurementConditions><StimulusSignalOutput>InsertPhoneRight</StimulusSignalOutput></AudMeasurementConditions>"
            + "<TonePoints><StimulusFrequency>1000</StimulusFrequency><StimulusLevel>90</StimulusLevel></TonePoints></ToneThresholdAudiogram>"
            + "<ToneThresholdAudiogram><AudMeasurementConditions><StimulusSignalOutput>AirConductorRight</StimulusSignalOutput></AudMeasurementConditions>"
            + "<TonePoints><StimulusFrequency>500</StimulusFrequency><StimulusLevel>20</StimulusLevel></TonePoints>"
            + "<TonePoints><StimulusFrequency>1000</StimulusFrequency><StimulusLevel>30</StimulusLevel></TonePoints></ToneThresholdAudiogram>"
            + "<ToneThresholdAudiogram><AudMeasurementConditions><StimulusSignalOutput>InsertPhoneLeft</StimulusSignalOutput></AudMeasurementConditions>"
            + "<TonePoints><StimulusFrequency>2000</StimulusFrequency><StimulusLevel>45</StimulusLevel></TonePoints></ToneThresholdAudiogram>"
            + "</Audiogram>";

        // The host side of the User32 stand-in (stubs/User32).
        [DllImport("User32.dll")]
        private static extern int OpenWindow(string title);

        /// <summary>
        /// Reads the last message sent to a window from OpenWindow into buffer, gives its dwData
        /// through the out argument, and returns the message's byte count.
        /// </summary>
        [DllImport("User32.dll")]
        private static extern int GetLastMessage(int hwnd, out IntPtr dwData, byte[] buffer, int size);

        /// <summary>
        /// xUnit builds a new instance for each fact, so this runs before every test. NoahHost is
        /// static, so registrations, connections, the picked patient and launch info would
        /// otherwise leak from one test into the next.
        /// </summary>
        public NSNoahTests()
        {
            NoahHost.Modules.Clear();
            NoahHost.Connected.Clear();
            NoahHost.PatientToPick = null;
            NoahHost.Launch = new LaunchInfo();
        }

        /// <summary>
        /// The one session is dated 2020-01-02, so it is not today's session. Its two actions take
        /// their ids from ActionCollection's process-wide counter, so the ids differ between calls
        /// and are never asserted.
        /// </summary>
        private static Patient MakePatient(string firstName)
        {
            Patient patient = new Patient { Id = 7, FirstName = firstName, LastName = "Lee", Number = "P-7", BirthDate = new DateTime(1950, 3, 4), Gender = "F" };
            Session session = new Session { CreateDate = new DateTime(2020, 1, 2) };
            Himsa.Noah.Modules.Action fit = new Himsa.Noah.Modules.Action { Description = "fit", DataType = new DataType { Code = 133 } };
            fit.SetPublicData(Encoding.UTF8.GetBytes("gain 12"));
            session.Actions.Add(fit);
            Himsa.Noah.Modules.Action audiogram = new Himsa.Noah.Modules.Action { Description = "aud", DataType = new DataType { Code = 1, Format = 500 } };
            audiogram.SetPublicData(Encoding.UTF8.GetBytes(AudiogramXml));
            session.Actions.Add(audiogram);
            patient.Sessions.Add(session);
            return patient;
        }

        /// <summary>
        /// Registers as category 0, the fitting module, and fails the test unless Connect2Noah
        /// reports 0.
        /// </summary>
        private static NSNoah ConnectedFitting()
        {
            NSNoah noah = new NSNoah();
            noah.Register2Noah4("Fit", 0, "fit.exe", "btn.dll");
            Assert.Equal(0, noah.Connect2Noah(0));
            return noah;
        }

        /// <summary>
        /// With module ID 500, the fitting module registers as 501, the audiogram module as 500 and
        /// the other module as 502, all under manufacturer 199. Category 3 returns 1 and registers
        /// nothing, so three modules remain in registration order.
        /// </summary>
        [Fact]
        public void Register2Noah4RegistersEachCategory()
        {
            NSNoah noah = new NSNoah();
            noah.SetModuleID(500);

            Assert.Equal(0, noah.Register2Noah4("Fit", 0, "fit.exe", "btn.dll"));
            Assert.Equal(0, noah.Register2Noah4("Aud", 1, "aud.exe", "btn.dll"));
            Assert.Equal(0, noah.Register2Noah4("Other", 2, "other.exe", "btn.dll"));
            Assert.Equal(1, noah.Register2Noah4("None", 3, "none.exe", "btn.dll"));

            Assert.Equal(new[] { 501, 500, 502 }, NoahHost.Modules.Select(m => m.ManufacturerModuleId));
            Assert.All(NoahHost.Modules, m => Assert.Equal(199, m.ManufacturerId));
            Assert.Equal(new short[] { 131, 132 }, NoahHost.Modules[0].ActionMake.Select(d => d.DataTypeCode));
            Assert.Equal(new short[] { 100, 200 }, NoahHost.Modules[1].ActionShow.Select(d => d.DataFmtStd));
            Assert.Equal(new short[] { 1 }, NoahHost.Modules[2].ActionMake.Select(d => d.DataTypeCode));
        }

        /// <summary>
        /// The empty name reaches RegisterModule, which throws ArgumentException. NSNoah lets it
        /// through and nothing is registered.
        /// </summary>
        [Fact]
        public void Register2Noah4WithoutANameThrows()
        {
            Assert.Throws<ArgumentException>(() => new NSNoah().Register2Noah4("", 0, "fit.exe", "btn.dll"));
            Assert.Empty(NoahHost.Modules);
        }

        /// <summary>
        /// NoahHost.Connected is not cleared between iterations, so the module each pass adds is
        /// the last entry.
        /// </summary>
        [Fact]
        public void Connect2NoahConnectsEachRegisteredModule()
        {
            for (int category = 0; category < 3; category++)
            {
                NSNoah noah = new NSNoah();
                noah.Register2Noah4("Module", category, "m.exe", "btn.dll");
                Assert.Equal(0, noah.Connect2Noah(category));
                int[] expected = { noah.FittingModuleID, noah.AudiogramModuleID, noah.OtherModuleID };
                Assert.Equal(expected[category], NoahHost.Connected.Last().ModuleId);
            }
        }

        /// <summary>
        /// Returns 1 both before any registration and for category 3, which is not a known
        /// category, and leaves nothing connected.
        /// </summary>
        [Fact]
        public void Connect2NoahFailsUnregisteredOrUnknown()
        {
            NSNoah noah = new NSNoah();
            Assert.Equal(1, noah.Connect2Noah(0));
            noah.Register2Noah4("Fit", 0, "fit.exe", "btn.dll");
            Assert.Equal(1, noah.Connect2Noah(3));
            Assert.Empty(NoahHost.Connected);
        }

        /// <summary>
        /// Only the connected fitting module is unregistered. The audiogram module, registered by
        /// the same NSNoah but never connected, stays with ID 11235.
        /// </summary>
        [Fact]
        public void UnregisterFromNoah4RemovesTheConnectedModule()
        {
            NSNoah noah = ConnectedFitting();
            noah.Register2Noah4("Aud", 1, "aud.exe", "btn.dll");

            noah.UnregisterFromNoah4();

            Assert.Equal(new[] { 11235 }, NoahHost.Modules.Select(m => m.ManufacturerModuleId));
        }

        /// <summary>
        /// NoahHost.Close asks each handler to accept a disconnect and then raises CLOSE. The empty
        /// list shows that NSNoah accepts and disconnects on CLOSE.
        /// </summary>
        [Fact]
        public void NoahClosingDisconnects()
        {
            ConnectedFitting();

            NoahHost.Close();

            Assert.Empty(NoahHost.Connected);
        }

        /// <summary>
        /// The patient's keys are lowercase. A fit action's data is its public bytes as text. The
        /// audiogram action's data becomes an object with "right" and "left" parts, keyed by "A"
        /// plus the frequency, with levels as strings.
        /// </summary>
        [Fact]
        public void SelectClientGivesThePatientAsJson()
        {
            NSNoah noah = ConnectedFitting();
            NoahHost.PatientToPick = MakePatient("Ann");

            JObject result = JObject.Parse(noah.SelectClient());

            Assert.True((bool)result["success"]);
            JToken patient = result["msg"];
            Assert.Equal("Ann", (string)patient["firstname"]);
            Assert.Equal("P-7", (string)patient["number"]);
            JToken actions = patient["sessions"][0]["actions"];
            Assert.Equal("gain 12", (string)actions[0]["data"]);
            Assert.Equal(133, (int)actions[0]["datatype_code"]);
            Assert.Equal("20", (string)actions[1]["data"]["right"]["A500"]);
            Assert.Equal("30", (string)actions[1]["data"]["right"]["A1000"]);
            Assert.Equal("45", (string)actions[1]["data"]["left"]["A2000"]);
        }

        /// <summary>
        /// With PatientToPick null the picker counts as cancelled and SelectClient gives
        /// "NoSelected". Selecting again while a patient is open gives "ClientOpened".
        /// </summary>
        [Fact]
        public void SelectClientReportsCancelAndAnOpenPatient()
        {
            NSNoah noah = ConnectedFitting();
            JObject cancelled = JObject.Parse(noah.SelectClient());
            Assert.False((bool)cancelled["success"]);
            Assert.Equal("NoSelected", (string)cancelled["msg"]);

            NoahHost.PatientToPick = MakePatient("Ann");
            noah.SelectClient();
            JObject again = JObject.Parse(noah.SelectClient());
            Assert.False((bool)again["success"]);
            Assert.Equal("ClientOpened", (string)again["msg"]);
        }

        /// <summary>
        /// Before any patient is open, success is false. Afterwards, GetClientData returns exactly
        /// the string SelectClient returned.
        /// </summary>
        [Fact]
        public void GetClientDataGivesTheOpenPatient()
        {
            NSNoah noah = ConnectedFitting();
            Assert.False((bool)JObject.Parse(noah.GetClientData())["success"]);

            NoahHost.PatientToPick = MakePatient("Ann");
            string selected = noah.SelectClient();

            Assert.Equal(selected, noah.GetClientData());
        }

        /// <summary>
        /// Here success is the number 0 rather than a bool. LoadFitData returns the private data
        /// only, and the changed public data shows up in GetClientData.
        /// </summary>
        [Fact]
        public void FitDataIsSavedLoadedAndChanged()
        {
            NSNoah noah = ConnectedFitting();
            NoahHost.PatientToPick = MakePatient("Ann");
            noah.SelectClient();

            JObject added = JObject.Parse(noah.AddFitAction("fit 2", "pub", "pri"));
            Assert.Equal(0, (int)added["success"]);
            int id = (int)added["msg"];
            Assert.Equal("pri", noah.LoadFitData(id));

            JObject changed = JObject.Parse(noah.ModFitAction("fit 2", "pub 2", "pri 2", id));
            Assert.Equal(0, (int)changed["success"]);
            Assert.Equal("pri 2", noah.LoadFitData(id));
            Assert.Contains("\"pub 2\"", noah.GetClientData());
        }

        /// <summary>
        /// Without an open patient, AddFitAction reports success 1. For an unknown id, LoadFitData
        /// returns an empty string and ModFitAction reports success 1.
        /// </summary>
        [Fact]
        public void FitDataNeedsAnOpenPatientAndAKnownId()
        {
            NSNoah noah = ConnectedFitting();
            Assert.Equal(1, (int)JObject.Parse(noah.AddFitAction("fit", "pub", "pri"))["success"]);

            NoahHost.PatientToPick = MakePatient("Ann");
            noah.SelectClient();
            Assert.Equal("", noah.LoadFitData(-5));
            Assert.Equal(1, (int)JObject.Parse(noah.ModFitAction("fit", "pub", "pri", -5))["success"]);
        }

        /// <summary>
        /// By default the module follows patient switches, so GetClientData shows the new patient
        /// each time. Once a window titled "BribeTroFitForm2" is open, a switch also sends it
        /// "SwitchPatient" plus a NUL, 14 bytes, with dwData 100.
        /// </summary>
        [Fact]
        public void SwitchingPatientTellsTheFittingWindow()
        {
            NSNoah noah = ConnectedFitting();
            NoahHost.PatientToPick = MakePatient("Ann");
            noah.SelectClient();

            // With no fitting window open the switch still goes ahead.
            Assert.True(NoahHost.SwitchPatient(MakePatient("Bob")));
            Assert.Equal("Bob", (string)JObject.Parse(noah.GetClientData())["msg"]["firstname"]);

            int window = OpenWindow("BribeTroFitForm2");
            Assert.True(NoahHost.SwitchPatient(MakePatient("Cid")));
            byte[] message = new byte[32];
            Assert.Equal(14, GetLastMessage(window, out IntPtr dwData, message, message.Length));
            Assert.Equal(100, (int)dwData);
            Assert.Equal("SwitchPatient\0", Encoding.ASCII.GetString(message, 0, 14));
            Assert.Equal("Cid", (string)JObject.Parse(noah.GetClientData())["msg"]["firstname"]);
        }

        /// <summary>
        /// With SetSwitchPatientDisconnect(true) set before connecting, the module does not follow
        /// switches. NoahHost tells it CLOSE instead, and it disconnects, while the switch itself
        /// still succeeds.
        /// </summary>
        [Fact]
        public void SwitchingPatientDisconnectsWhenAsked()
        {
            NSNoah noah = new NSNoah();
            noah.SetSwitchPatientDisconnect(true);
            noah.Register2Noah4("Fit", 0, "fit.exe", "btn.dll");
            noah.Connect2Noah(0);

            Assert.True(NoahHost.SwitchPatient(MakePatient("Bob")));

            Assert.Empty(NoahHost.Connected);
        }
    }
}
