// Stand-in for the Noah system's patient data, written from what NoahDll calls: held in memory
// only. Not the real Noah.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Himsa.Noah.Modules
{
    public class Patient
    {
        public int Id { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string Number { get; set; }

        public DateTime BirthDate { get; set; }

        public string Gender { get; set; }

        public List<Session> Sessions { get; } = new List<Session>();
    }

    public class Session
    {
        public DateTime CreateDate { get; set; }

        public ActionCollection Actions { get; } = new ActionCollection();
    }

    /// <summary>
    /// A session's actions; Add gives each an Id unique in the process.
    /// </summary>
    public class ActionCollection : IEnumerable<Action>
    {
        private static int lastId;

        private readonly List<Action> actions = new List<Action>();

        public int Add(Action action)
        {
            action.Id = Interlocked.Increment(ref lastId);
            action.CreateDate = DateTime.Now;
            action.LastModifiedDate = action.CreateDate;
            actions.Add(action);
            return action.Id;
        }

        public IEnumerator<Action> GetEnumerator()
        {
            return actions.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class DataType
    {
        public short Code { get; set; }

        public short Format { get; set; }

        public short FormatExt { get; set; }
    }

    public class Action
    {
        private byte[] publicData = new byte[0];
        private byte[] privateData = new byte[0];

        public int Id { get; internal set; }

        public string Description { get; set; }

        public DataType DataType { get; set; }

        public DateTime ActionGroup { get; set; }

        public DateTime CreateDate { get; internal set; }

        public DateTime LastModifiedDate { get; internal set; }

        public byte[] GetPublicData()
        {
            return (byte[])publicData.Clone();
        }

        public void SetPublicData(byte[] data)
        {
            publicData = (byte[])data.Clone();
            LastModifiedDate = DateTime.Now;
        }

        public byte[] GetPrivateData()
        {
            return (byte[])privateData.Clone();
        }

        public void SetPrivateData(byte[] data)
        {
            privateData = (byte[])data.Clone();
            LastModifiedDate = DateTime.Now;
        }
    }
}
