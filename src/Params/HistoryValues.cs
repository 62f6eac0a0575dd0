/*
 * Decodes history records from a flat word array into HistoryItem objects stored at a given
 * position. The record length and layout depend on dev.typeHistoryItem: type 0 uses 30 words per
 * record, any other type 32. 32-bit fields are built from two words, low word first.
 */
namespace ALVOTOR.Params
{
    public class HistoryValues
    {
        public int Index;
        public HistoryItem[] Items;

        public HistoryValues(int Index, int Count)
        {
            this.Index = Index;
            Items = new HistoryItem[Count];
        }

        /// <summary>
        /// Only whole records are decoded: type 0 with 95 words gives 3 records and ignores 5
        /// words. If they would run past Items, false is returned and nothing is written.
        /// </summary>
        public bool AddItems(int startIndex, ushort[] data, DeviceDef dev)
        {
            int itemLen = GetHistoryLen(dev);
            int count = data.Length / itemLen;

            if (startIndex + count > Items.Length)
                return false;

            for (int i = 0; i < count; i++)
            {
                Items[startIndex + i] = new HistoryItem();
                Items[startIndex + i].code = data[itemLen * i + 0];
                if (dev.typeHistoryItem == 0)
                {
                    // Type 0 layout: code at word 0, time at words 2–3, date at 4–5, Id and Master
                    // from word 6+j, values as word pairs from word 12.
                    Items[startIndex + i].time = (uint)(data[itemLen * i + 2] | data[itemLen * i + 3] << 16);
                    Items[startIndex + i].date = (uint)(data[itemLen * i + 4] | data[itemLen * i + 5] << 16);
                    for (ushort j = 0; j < HistoryItem.MAX_DATA; j++)
                    {
                        Items[startIndex + i].Id[j] = (short)data[itemLen * i + 6 + j];
                        Items[startIndex + i].Master[j] = (short)data[itemLen * i + 6 + j];
                        Items[startIndex + i].Value[j] = (uint)(data[itemLen * i + 12 + j * 2] | data[itemLen * i + 13 + j * 2] << 16);
                    }
                }
                else
                {
                    // In the other layout date precedes time, Id and Master alternate from word 8,
                    // and values start at word 20.
                    Items[startIndex + i].time = (uint)(data[itemLen * i + 4] | data[itemLen * i + 5] << 16);
                    Items[startIndex + i].date = (uint)(data[itemLen * i + 2] | data[itemLen * i + 3] << 16);

                    for (ushort j = 0; j < HistoryItem.MAX_DATA; j++)
                    {
                        Items[startIndex + i].Id[j] = (short)data[itemLen * i + 8 + j * 2];
                        Items[startIndex + i].Master[j] = (short)data[itemLen * i + 9 + j * 2];
                        Items[startIndex + i].Value[j] = (uint)(data[itemLen * i + 20 + j * 2] | data[itemLen * i + 21 + j * 2] << 16);
                    }
                }
            }
            return true;
        }

        public static int GetHistoryLen(DeviceDef dev)
        {
            return (dev.typeHistoryItem == 0) ? 30 : 32;
        }
    }
}
