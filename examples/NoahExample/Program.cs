/*
 * Runs a fitting module's whole NSNoah session against the in-memory Noah and prints each call's
 * result: register, connect, open the patient preset in NoahHost.PatientToPick, add a fit action,
 * load it, modify it, load it again, read the patient, then disconnect and unregister. The order
 * matters, since adding a fit action needs an open patient.
 */
using System;
using Himsa.Noah.Modules;
using Newtonsoft.Json.Linq;
using NoahDll;

namespace NoahExample
{
    /// <summary>
    /// A fitting program's use of NSNoah, run against the Noah stand-in in stubs/.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The three arguments are the fit action's description, public data and private data;
            // without all three the program exits with code 1.
            if (args.Length < 3)
            {
                Console.Error.WriteLine("Usage: dotnet run --project examples/NoahExample -- DESC PUBLIC PRIVATE");
                return 1;
            }

            // The host's part: the patient the user picks in Noah's patient picker.
            NoahHost.PatientToPick = new Patient { Id = 1, FirstName = "Ann", LastName = "Lee", Number = "P-1", BirthDate = new DateTime(1950, 3, 4), Gender = "F" };

            NSNoah noah = new NSNoah();
            // Category 0 is the fitting module. Connect2Noah must be given the same category that
            // was registered.
            Console.WriteLine("Register2Noah4: " + noah.Register2Noah4("Fitting", 0, "fitting.exe", "button.dll"));
            Console.WriteLine("Connect2Noah: " + noah.Connect2Noah(0));
            Console.WriteLine("SelectClient: " + noah.SelectClient());
            string added = noah.AddFitAction(args[0], args[1], args[2]);
            Console.WriteLine("AddFitAction: " + added);
            // On success, the "msg" field of AddFitAction's JSON holds the new action's id, which
            // the later calls use.
            int id = (int)JObject.Parse(added)["msg"];
            Console.WriteLine("LoadFitData: " + noah.LoadFitData(id));
            // Only the private text changes, so the second LoadFitData prints it with " (changed)"
            // appended.
            Console.WriteLine("ModFitAction: " + noah.ModFitAction(args[0], args[1], args[2] + " (changed)", id));
            Console.WriteLine("LoadFitData: " + noah.LoadFitData(id));
            Console.WriteLine("GetClientData: " + noah.GetClientData());
            noah.DisconnectFromNoah();
            Console.WriteLine("DisconnectFromNoah: done");
            Console.WriteLine("UnregisterFromNoah4: " + noah.UnregisterFromNoah4());
            return 0;
        }
    }
}
