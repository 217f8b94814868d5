/*
 * Extends a sales folder description with its full folder path, an import time and a flag, and
 * formats all of them as one line for logs.
 */
using System;
using Brarovo.StoreHouseInterface;

namespace Brarovo.Integration.RKeeper
{
    internal class ImportTaskInfo: SalesDirInfo
    {
        public string FullFolderName { get; set; }

        public DateTime ImportTime { get; set; }

        public bool Forse { get; set; }

        public ImportTaskInfo(SalesDirInfo dirInfo, string fullFolderName, bool forse)
            :base (dirInfo)
        {
            FullFolderName = fullFolderName;
            Forse = forse;
        }

        public override string ToString()
        {
            return string.Format("Date=[{0}], DepartmentId=[{1}], Conception=[{2}], FullFolderName=[{3}]", SalesDate, DepartmentId, ConceptiontId, FullFolderName);
        }
    }
}
