using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ALVOTOR.Params;
using ALVOTOR.Tools;
using Xunit;

namespace ALVOTOR.Tests
{
    /// <summary>The parameter tree of Tree, DeviceSynchro and SelectParam, built on the shipped drive definition.</summary>
    [Collection("ParamsLang")]
    public class TreeParamNodeTests
    {
        // The drive definition (type 0, version 1.00) loaded as CreateParam does; edit may change the XML text first.
        static DeviceDef Drive(Func<string, string> edit = null)
        {
            var def = new DeviceDef(1);
            Assert.True(def.FindDevice(0));
            def.Version = 1000;
            string path = Path.Combine(AppContext.BaseDirectory, "xml", "frem_1_00x.xml");
            if (edit == null)
                def.Params = new ParamsColection(path, def);
            else
            {
                string tmp = Path.Combine(Path.GetTempPath(), "pages_" + Guid.NewGuid().ToString("N") + ".xml");
                File.WriteAllText(tmp, edit(File.ReadAllText(path)));
                def.Params = new ParamsColection(tmp, def);
                File.Delete(tmp);
            }
            def.SetStateId();
            return def;
        }

        // Gives parameter "index" the attribute register value (bits 6-7 are the access level), replacing any it has.
        static string Attrib(string xml, int index, int reg)
        {
            var m = Regex.Match(xml, "<parameter index=\"" + index + "\"[^>]*>.*?</parameter>");
            string p = Regex.Replace(m.Value, "<Atribreg>\\d+</Atribreg>", "");
            p = p.Replace("</parameter>", "<Atribreg>" + reg + "</Atribreg></parameter>");
            return xml.Replace(m.Value, p);
        }

        // All nodes in the order Tree's list double-click walks them (from the root with Next(true, false)).
        static List<TreeParamNode> Walk(TreeParamNode root)
        {
            var list = new List<TreeParamNode>();
            for (TreeParamNode node = root.Next(true, false); node != null; node = node.Next(true, false))
                list.Add(node);
            return list;
        }

        // The definition's own pre-order (GetChild / GetNext from id 0), as Tree.Save walks it.
        static IEnumerable<short> DefinitionOrder(ParamsColection p, short id)
        {
            for (; id >= 0; id = p.GetNext(id))
            {
                yield return id;
                foreach (short c in DefinitionOrder(p, p.GetChild(id)))
                    yield return c;
            }
        }

        [Fact]
        public void LevelsHideParametersAboveTheirAccessAndNextWalksAndWraps()
        {
            // Motor folder for User (1), one leaf and the EnDat folder for Service (2); PAR_MOVE made a command.
            DeviceDef def = Drive(x =>
            {
                x = Attrib(Attrib(Attrib(x, 110, 64), 122, 128), 300, 4 | 128);
                return Regex.Replace(x, "(<parameter index=\"202\" type=\")INTEGER", "${1}COMMAND");
            });
            ParamsColection p = def.Params;
            short[] motor = { 110, 111, 112, 113 }, service = { 122, 300, 301, 306 };

            var trees = new List<List<TreeParamNode>>();
            for (ushort level = 0; level <= 2; level++)
            {
                TreeParamNode root = TreeParamNode.CreateTree(def, level, SHOW_TREE.NORMAL, SHOW_TREE_FILTER.ALL);
                List<TreeParamNode> nodes = Walk(root);
                trees.Add(nodes);
                var ids = nodes.Select(n => n.Id).ToList();
                // Same order as the definition, minus what the level hides.
                Assert.Equal(DefinitionOrder(p, 0).Where(id => p.GetAccess(id) <= level), ids);
                Assert.Equal(level >= 1 ? motor.Length : 0, motor.Count(ids.Contains));
                Assert.Equal(level >= 2 ? service.Length : 0, service.Count(ids.Contains));
                Assert.Contains((short)121, ids);
                foreach (TreeParamNode n in nodes)
                {
                    Assert.Equal(p.GetName(n.Id), n.Name);
                    Assert.Equal(n.Name, n.ToString());
                    Assert.Equal(p.GetChild(n.Id) >= 0, n.IsRoot);
                    Assert.Contains(n, n.Parent.Items);
                }
                Assert.All(root.Items, n => Assert.Same(root, n.Parent));

                // Search wraps: from the first node, Next(true, true) comes back to it after every node.
                TreeParamNode last = nodes.Last();
                Assert.Null(last.Next(true, false));
                Assert.Same(root.Items[0], last.Next(true, true));
                TreeParamNode cur = root.Items[0];
                int steps = 0;
                do { cur = cur.Next(true, true); steps++; } while (cur != root.Items[0]);
                Assert.Equal(nodes.Count, steps);
            }

            // SelectParam's tree (level 2, SELECT) leaves out what is not a value, such as a command.
            var select = Walk(TreeParamNode.CreateTree(def, 2, SHOW_TREE.SELECT, SHOW_TREE_FILTER.ALL));
            Assert.Contains(trees[2], n => n.Id == 202);
            Assert.DoesNotContain(select, n => n.Id == 202);
            Assert.All(select, n => Assert.True(n.IsRoot || p.IsShow(n.Id)));

            // A search hit selected inside collapsed folders becomes visible: its folders expand.
            TreeParamNode hit = trees[2].First(n => n.Id == 112);
            var changed = new List<string>();
            hit.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            hit.IsSelected = true;
            Assert.Equal(new[] { "IsSelected" }, changed);
            Assert.True(hit.Parent.IsExpanded && hit.Parent.Parent.IsExpanded);
        }

        [Fact]
        public void FiltersKeepExactlyTheDifferingParametersAndTheirFolders()
        {
            DeviceDef def = Drive();
            ParamsColection p = def.Params;
            short unom = p.DefineToId("PAR_MOT_UNOM"), fmax = p.DefineToId("PAR_F_MAX"),
                addr = p.DefineToId("PAR_MB_ADDR"), udc = p.DefineToId("ZOV_UDC");
            Func<SHOW_TREE_FILTER, short[]> tree = f =>
                Walk(TreeParamNode.CreateTree(def, 2, SHOW_TREE.NORMAL, f)).Select(n => n.Id).ToArray();

            // Freshly loaded, every set holds the default: both filters leave an empty tree.
            foreach (var f in new[] { SHOW_TREE_FILTER.SETS_DIF, SHOW_TREE_FILTER.DEFAULT_DIF })
            {
                TreeParamNode root = TreeParamNode.CreateTree(def, 2, SHOW_TREE.NORMAL, f);
                Assert.Empty(root.Items);
                Assert.Null(root.Next(true, true));
            }

            p.SetValue(unom, 2, 230);                       // set 3 differs from the others and the default
            for (short s = 0; s < def.maxSada; s++)
                p.SetValue(fmax, s, 6000);                  // all sets equal, not the default (50.00 Hz)
            p.SetValue(addr, 0, 7);                         // one value for all sets (folder "One"), not the default
            p.SetValue(udc, 1, 5400);                       // read-only diagnostic value: never counts

            Assert.Equal(new short[] { 100, 110, unom }, tree(SHOW_TREE_FILTER.SETS_DIF));
            Assert.Equal(new short[] { 100, 110, unom, 120, fmax, 130, addr }, tree(SHOW_TREE_FILTER.DEFAULT_DIF));
            Assert.Equal(DefinitionOrder(p, 0), tree(SHOW_TREE_FILTER.ALL));
        }
    }

    /// <summary>The page-side decoding of the words read from a BMS (Bms.read) and an FPGA board (Fpga.read).</summary>
    public class PageValuesTests
    {
        static ushort[] Words(float f) { uint u = new Value_ { Flt = f }.Uint; return new[] { (ushort)u, (ushort)(u >> 16) }; }

        [Fact]
        public void BmsRecordsDecodeCellVoltagesTemperaturesAndStatusBytes()
        {
            // Two packs: modules 0..4 of 0x38 words, read in chunks of whole records as ReadBms does.
            short packs = 2;
            var values = new BmsValues(0, (short)(packs * 2 + 1), 0x38);
            var records = new ushort[values.Count * values.Len];
            for (int m = 1; m < values.Count; m++)
            {
                int b = m * values.Len;
                Words(3.6f + m / 100f).CopyTo(records, b + 0x0A);     // cell 6 of the module
                Words(20.5f + m).CopyTo(records, b + 0x10);           // temperature 3
                records[b + 0x33] = (ushort)(0x2100 | (m == 3 ? 0x04 : 0));   // FAULT (low byte), PART_ID (high)
                records[b + 0x37] = (ushort)(m == 4 ? 0x01 : 0x03);   // comm + init (module 4 not initialised)
            }
            records[0x37] = 0x01;
            values.AddData(0, records.Take(3 * values.Len).ToArray());
            values.AddData(3, records.Skip(3 * values.Len).ToArray());

            for (uint i = 1; i < values.Count; i++)
            {
                bool init = (values.GetByte1(i, 0x37) & 0x02) != 0;
                Assert.True((values.GetByte1(i, 0x37) & 1) != 0);
                Assert.Equal(i != 4, init);
                Assert.Equal($"{3.6f + i / 100f:0.000}", $"{values.GetFloat(i, 0x0A):0.000}");
                Assert.Equal(20.5f + i, values.GetFloat(i, 0x10));
                Assert.Equal("0x21", string.Format("0x{0:X2}", values.GetByte2(i, 0x33)));
                Assert.Equal(i == 3, values.GetByte1(i, 0x33) != 0);   // the fault LED
            }
            // Address 0 is the BMS itself: no cells, no init bit.
            Assert.Equal(0, values.GetByte1(0, 0x37) & 0x02);
            Assert.Equal(0f, values.GetFloat(0, 0x0A));
        }

        [Fact]
        public void FpgaInputBufferDecodesVersionTemperatureAndDumpBytes()
        {
            // Board index 1: 64 input words.
            var values = new FpgaValues(0, 64);
            var words = new ushort[64];
            words[7] = 1234;          // version
            words[48] = 0x19C0;       // 25 °C + bit 7 of the low byte = 25.5 °C (the other low bits are dropped)
            words[49] = 0xFF80;       // -0.5 °C
            words[8] = 0xABCD;
            values.AddData(0, words.Take(32).ToArray());
            values.AddData(32, words.Skip(32).ToArray());

            Assert.Equal("1.234", $"{(double)values.Value[7] / 1000.0:0.000}");
            Func<uint, double> temp = w => (double)(short)((values.GetByte2(w) << 8) + (values.GetByte1(w) & 0x80)) / 256.0;
            Assert.Equal(25.5, temp(48));
            Assert.Equal(-0.5, temp(49));
            // Dump line 1, word 0: high byte first.
            Assert.Equal("AB", $"{values.GetByte2(1 * 8 + 0):X2}");
            Assert.Equal("CD", $"{values.GetByte1(1 * 8 + 0):X2}");
        }
    }
}
