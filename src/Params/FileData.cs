/*
 * Name, size and timestamp of one definition file; the name-only form gives size 0 and the current
 * time, for a file not yet downloaded.
 */
using System;

namespace ALVOTOR.Params
{
    class FileData
    {
        public string Name { get; set; }
        public long Size { get; set; }
        public DateTime Date { get; set; }

        public FileData(string name, long size, DateTime date)
        {
            Name = name;
            Size = size;
            Date = date;
        }

        public FileData(string name)
        {
            Name = name;
            Size = 0;
            Date = DateTime.Now;
        }
    }
}
