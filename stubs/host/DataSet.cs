// Stand-in for the automation host's dataset type: named columns and rows of values.
using System.Collections.Generic;
using System.Linq;

namespace AutoMate.Plugins.Types
{
    public class DataSet
    {
        public DataSet(IEnumerable<string> columns)
        {
            Columns = columns.ToList();
        }

        public List<string> Columns { get; }
        public List<object[]> Rows { get; } = new List<object[]>();
    }
}
