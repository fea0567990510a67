// Stand-in for the Noah system's module registration, written from what NoahDll calls: the
// registered modules are NoahHost.Modules. Not the real Noah.
using System;
using System.Collections.Generic;

namespace Himsa.Noah.Modules
{
    public class Registration : IDisposable
    {
        public class DataType
        {
            public short DataTypeCode { get; set; }

            public short DataFmtStd { get; set; }
        }

        public class ModuleAlias
        {
            public short ManufacturerId { get; set; }

            public short ModuleId { get; set; }
        }

        /// <summary>
        /// Adds the module, replacing one with the same manufacturer and manufacturer module ID.
        /// </summary>
        public void RegisterModule(RegistrationData data)
        {
            if (string.IsNullOrEmpty(data.ModuleName))
            {
                throw new ArgumentException("A module needs a name.", "data");
            }
            NoahHost.Modules.RemoveAll(m => m.ManufacturerId == data.ManufacturerId && m.ManufacturerModuleId == data.ManufacturerModuleId);
            NoahHost.Modules.Add(data);
        }

        public void UnRegisterModule(int manufacturerId, int manufacturerModuleId)
        {
            if (NoahHost.Modules.RemoveAll(m => m.ManufacturerId == manufacturerId && m.ManufacturerModuleId == manufacturerModuleId) == 0)
            {
                throw new ArgumentException("No such module is registered.");
            }
        }

        public void Dispose()
        {
        }
    }

    public class RegistrationData : IDisposable
    {
        public string ModuleName { get; set; }

        public int ModuleCategory { get; set; }

        public string ExePath { get; set; }

        public int ManufacturerId { get; set; }

        public int ManufacturerModuleId { get; set; }

        public string ButtonDLLPath { get; set; }

        public string HelpPath { get; set; }

        public string PrintHandler { get; set; }

        public bool Show { get; set; }

        public List<Registration.DataType> ActionMake { get; set; }

        public List<Registration.DataType> ActionShow { get; set; }

        public List<string> Protocols { get; set; }

        public List<Registration.ModuleAlias> ModuleAlias { get; set; }

        public string IMCServer { get; set; }

        public string UninstallCmd { get; set; }

        /// <summary>
        /// Releases nothing: the registered module stays readable in NoahHost.Modules.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
