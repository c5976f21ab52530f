// Stand-in for the client framework's T2 link to the trading back end (HSUCF.Communication), which can't be had here:
// it answers each function from a table file in a folder, FUNCTION.xml (a DataSet XML file), with the rows whose given
// columns equal the given values, on a worker thread; a function with no table is answered with null.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace HSUCF.Communication
{
    public delegate void OnReceivedDataTableDelegate(IT2ESBMessage esbmsg, DataTable dataTable);

    public class T2Exception : Exception
    {
        public T2Exception(string message) : base(message) { }
    }

    public interface IT2ESBMessage
    {
        int FunctionNo { get; }
        int SystemNo { get; set; }
    }

    internal class T2EsbMessage : IT2ESBMessage
    {
        public int FunctionNo { get; set; }
        public int SystemNo { get; set; }
    }

    public class T2Client
    {
        private readonly string tableFolder;

        public T2Client(string tableFolder)
        {
            this.tableFolder = tableFolder;
        }

        public IT2ESBMessage GetT2Esbmsg(int functionNo, int option1, int option2, int option3, int option4)
        {
            return new T2EsbMessage { FunctionNo = functionNo };
        }

        public void ReleaseT2Esbmsg(IT2ESBMessage esbmsg)
        {
        }

        public void AsyncGetDataTable(IT2ESBMessage esbmsg, OnReceivedDataTableDelegate callBack, List<string> columns, List<object> values)
        {
            Task.Run(() =>
            {
                string file = Path.Combine(tableFolder, esbmsg.FunctionNo + ".xml");
                DataTable answer = null;
                if (File.Exists(file))
                {
                    DataSet tables = new DataSet();
                    tables.ReadXml(file);
                    answer = tables.Tables[0].Clone();
                    foreach (DataRow row in tables.Tables[0].Rows)
                        if (columns.Select((column, i) => row[column].ToString() == Convert.ToString(values[i])).All(equal => equal))
                            answer.ImportRow(row);
                }
                callBack(esbmsg, answer);
            });
        }
    }
}
