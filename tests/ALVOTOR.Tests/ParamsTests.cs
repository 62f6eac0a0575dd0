/*
 * Loads the shipped device definitions the way the program finds them, then checks what other code
 * relies on: state ids, the parameter tree, value text read and written both ways, history record
 * layouts, the embedded EnDat table and 8-bit hex splitting. Load builds a DeviceDef for a type
 * and a raw version, derives the version and the xml file name from them, and gives both to
 * ParamsColection. Drive is the type 0, version 1.0 case that most tests use. Classes that change
 * the static ParamsColection.lang share the ParamsLang collection, and each test loads its own
 * definition, so values set in one test do not reach another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using ALVOTOR.Params;
using ALVOTOR.Tools;
using Xunit;

namespace ALVOTOR.Tests
{
    /// <summary>Shipped definition files, loaded the way CreateParam does once XmlFiles has found the file.</summary>
    [Collection("ParamsLang")]
    public class ParamsDefinitionTests
    {
        // Device type and the version the device stand-in reports (raw value of the version parameter).
        public static DeviceDef Load(ushort type, uint rawVersion)
        {
            // Bus address 1. FindDevice fails for a type the program does not know, which stops
            // the load here.
            var def = new DeviceDef(1);
            Assert.True(def.FindDevice(type));
            var ver = new Value_(rawVersion);
            // With VersionHex the raw bits are the version itself. Otherwise they hold a float in
            // units, rounded to thousandths: 1.0f gives (int)(1000 + 0.5) = 1000. Types 9 and 13
            // pass 1000u and 1100u and expect the same numbers back, which only the Int branch
            // yields.
            def.Version = def.VersionHex ? ver.Int : (int)(ver.Flt * 1000 + 0.5);   // as the device search does
            // XmlFiles.GetXmlFile's name, looked up in <exe>\xml\
            string name = def.File + "_" + (def.Version / 1000) + "_" + (def.Version % 1000 / 10).ToString("00") + "x.xml";
            // The major part is Version / 1000 and the next two digits are (Version % 1000) / 10.
            // So 1000 gives File_1_00x.xml, 1100 gives File_1_10x.xml, and the last digit is
            // dropped, which makes 1005 share the 1_00 file.
            string path = Path.Combine(AppContext.BaseDirectory, "xml", name);
            // The name is the assertion message, so a missing file reports what was looked for.
            Assert.True(File.Exists(path), name);
            def.Params = new ParamsColection(path, def);
            def.SetStateId();
            return def;
        }

        /// <summary>
        /// Type 0 with the raw bits of 1.0f, which Load turns into version 1000.
        /// </summary>
        public static DeviceDef Drive() => Load(0, new Value_ { Flt = 1.0f }.Uint);

        /// <summary>
        /// Each row holds the device type, the raw version as the device reports it, the version
        /// Load must derive, and defines the device's pages look up, all of which must exist in its
        /// file.
        /// </summary>
        public static IEnumerable<object[]> Devices => new[]
        {
            new object[] { (ushort)0, new Value_ { Flt = 1.0f }.Uint, 1000, new[] { "PAR_HISTORY_INDEX", "PAR_HISTORY_FULL", "PAR_HIS_TEXT",
                "PAR_MOVE", "PAR_PROCESS", "PAR_PROCESS_COUNT", "ZOV_EVENT", "PAR_ENDAT_MRS", "PAR_ENDAT_ADR", "PAR_ENDAT_COMMAND",
                "ZOV_ENDAT_PARAM_ADR", "PAR_ENDAT_PARAM", "PAR_ENDAT_MODE" } },
            new object[] { (ushort)9, 1000u, 1000, new[] { "PAR_HISTORY_INDEX", "PAR_HISTORY_FULL", "PAR_HIS_TEXT", "ZOV_EVENT",
                "PAR_BAT_NUMBER", "PAR_UCELL_UV", "PAR_UCELL_OV", "PAR_MIN_T", "PAR_MAX_T", "ZOV_BAL_UREAL", "ZOV_CELL_MIN_NO_CB",
                "ZOV_CELL_MAX_NO_CB", "ZOV_BAL_PAUSED" } },
            new object[] { (ushort)13, 1100u, 1100, new[] { "PAR_HISTORY_INDEX", "PAR_HISTORY_FULL", "PAR_HIS_TEXT", "ZOV_EVENT",
                "PAR_MOVE", "PAR_PROCESS", "PAR_PROCESS_COUNT", "PAR_UDCAINMAX1", "PAR_UDCAINMAX2", "PAR_K_TUNE_UDC1", "PAR_K_TUNE_UDC2",
                "PAR_UAIN_INOMDCT", "PAR_NOM_IDCT" } },
        };

        [Theory]
        [MemberData(nameof(Devices))]
        public void ShippedDefinitionLoadsWithTreeStateIdsAndPageDefines(ushort type, uint rawVersion, int version, string[] pageDefines)
        {
            DeviceDef def = Load(type, rawVersion);
            ParamsColection p = def.Params;
            Assert.Equal(version, def.Version);

            // State ids: every named one resolves (the BMS has no set parameter, "" gives -1).
            for (int i = 0; i < def.stateIdDef.Length; i++)
                Assert.True(def.stateIdDef[i] == "" ? def.stateId[i] == -1 : def.stateId[i] >= 0, def.stateIdDef[i]);
            // Home, Synchro, Set control, ZOV_ERROR/ZOV_WARNING and the page defines.
            var names = def.InfoId.Concat(def.SynchroId).Concat(def.startDef.Select(s => s.name)).Concat(pageDefines).Concat(new[] { "ZOV_ERROR", "ZOV_WARNING" });
            // Every id name the home, synchro and set control pages use must resolve to an id of 0
            // or more.
            foreach (string n in names)
                Assert.True(p.DefineToId(n) >= 0, n);
            // The device type parameter sits at the fixed id 19 in each of the three files, and
            // the value checks below use that id directly.
            Assert.Equal(19, p.DefineToId("PAR_DEVICE_TYPE"));

            // The tree: a depth-first walk from Id 0 (as Tree.Save does) reaches every parameter exactly once.
            var seen = new HashSet<short>();
            var stack = new Stack<short>();
            // Going down to a child pushes the sibling to come back to. At a leaf with no Next,
            // the pops skip the -1 entries left by nodes that had no sibling. The walk ends when
            // the stack is empty and id stays -1.
            short id = 0;
            while (id >= 0)
            {
                // Add fails on a second visit, so a cycle or a shared child fails the test here
                // instead of looping forever.
                Assert.True(seen.Add(id));
                ParamDef d = p.GetParam(id);
                if (d.Child != -1) { stack.Push(d.Next); id = d.Child; }
                else if (d.Next != -1) id = d.Next;
                else { id = -1; while (stack.Count != 0 && id < 0) id = stack.Pop(); }
            }
            // Only ids that IsParam accepts are counted, so gaps in the id range are left out.
            // Equal counts mean no parameter is left off the tree.
            Assert.Equal(Enumerable.Range(0, p.CountId).Count(i => p.IsParam((short)i)), seen.Count);
            // At least one visited parameter has a path and is shown.
            Assert.Contains(seen, i => p.GetPath(i) != "" && p.IsShow(i));

            // Device type and version as Tree.Save writes them and ParamCSV.DecodeParam reads them back.
            p.SetValue(19, 0, new Value_ { Flt = type }.Uint);
            // The device type is stored as float bits and the version as the raw value from the
            // table, both in set 0.
            p.SetValue(def.VersionId, 0, rawVersion);
            Assert.True(p.IsShow(19) && p.IsShow(def.VersionId));
            // The save text of the device type must parse as a whole number equal to the type,
            // even though it is stored as a float.
            Assert.True(ushort.TryParse(p.GetStrValueFull(19, 0, ParamSource.Online, ParamFormat.Save, true), out ushort t));
            Assert.Equal(type, t);
            // The version's save text is a real number. A text of 1.1 gives (int)(1100 + 0.5) =
            // 1100.
            Assert.True(ParamsColection.DecodeReal(p.GetStrValueFull(def.VersionId, 0, ParamSource.Online, ParamFormat.Save, true), out double v));
            Assert.Equal(version, (int)(v * 1000 + 0.5));
            // Its value pass then stores both again, with no "Invalid data" question.
            foreach (short pid in new[] { (short)19, def.VersionId })
            {
                uint raw = 0;
                // Decoding the save text must give the same raw bits that were stored, so a save
                // followed by a reload changes neither value.
                Assert.True(p.DecodeStrValue(pid, 0, p.GetStrValueFull(pid, 0, ParamSource.Online, ParamFormat.Save, true), ref raw, ParamSource.Online, ParamFormat.Save));
                Assert.Equal(p.GetValue(pid, 0), raw);
            }
        }

        [Fact]
        public void DriveHoldsCamBlockDefaultsAndErrorMap()
        {
            DeviceDef def = Drive();
            ParamsColection p = def.Params;
            // Cam.xaml.cs reads PAR_CAM_0 and the 359 ids after it as one block, cam c in set c.
            short cam = p.DefineToId("PAR_CAM_0");
            // The 360 ids after PAR_CAM_0 must run PAR_CAM_0 to PAR_CAM_359 in order, because the
            // block is addressed by its offset from the first id.
            for (short a = 0; a < 360; a++)
                Assert.Equal("PAR_CAM_" + a, p.GetParam((short)(cam + a)).Define);
            // A block of 360 values for set 3, all zero except the last one.
            var block = new ParamValues(cam, 3, 360);
            block.Values[359].Flt = 123.5f;
            // SetValues writes into set 3 only, so set 2 of the same id keeps 0.
            p.SetValues(block);
            Assert.Equal(123.5, p.GetFltValue((short)(cam + 359), 3));
            Assert.Equal(0.0, p.GetFltValue((short)(cam + 359), 2));

            // Defaults from <value> fill Default and Online of every set; One parameters share one value.
            short fnom = p.DefineToId("PAR_MOT_FNOM");
            // PAR_MOT_FNOM's default of 5000 is in both the Default and the Online source of every
            // set below maxSada.
            for (short s = 0; s < def.maxSada; s++)
                Assert.Equal((5000u, 5000u), (p.GetValue(fnom, s, ParamSource.Default), p.GetValue(fnom, s)));
            // A default can fill the whole 32-bit word. PAR_IP_ADDR's default reads back exactly
            // in set 2.
            Assert.Equal(0xC0A8010Au, p.GetValue(p.DefineToId("PAR_IP_ADDR"), 2));
            // PAR_DISP_SHORTCUT's default is the id of ZOV_FMN, so a default can name another
            // parameter by its define.
            Assert.Equal((uint)p.DefineToId("ZOV_FMN"), p.GetValue(p.DefineToId("PAR_DISP_SHORTCUT"), 1));
            short act = def.stateId[1];
            // stateId[1] is a one-set parameter: a value written to set 0 reads back from set 3.
            // fnom keeps its own value per set.
            p.SetValue(act, 0, 2);
            Assert.Equal(2u, p.GetValue(act, 3));
            Assert.False(p.IsOneSet(fnom));

            // Home parses PAR_ERROR_PAR's description as "CODE id" pairs naming parameters.
            foreach (string pair in p.GetDesc(def.stateId[2], 0).Split(','))
                Assert.True(p.IsParam(short.Parse(pair.Trim().Split(' ')[1])), pair);
            // Set here because GetDesc returns the text in the static language.
            ParamsColection.lang = "ENG";
            Assert.Equal("DC link voltage, above the limit fault Overvoltage.", p.GetDesc(p.DefineToId("ZOV_UDC"), 0));
        }
    }

    /// <summary>Value text both ways as Tree.Save writes it and ParamCSV/Tree edit read it, limits and refusals.</summary>
    [Collection("ParamsLang")]
    public class ParamsValueTextTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test works on its own drive
        /// definition.
        /// </summary>
        readonly DeviceDef def = ParamsDefinitionTests.Drive();
        ParamsColection P => def.Params;
        short Id(string define) => P.DefineToId(define);

        /// <summary>
        /// Decodes in save format into set sada, which is 1 unless given. If the text is refused,
        /// the test fails and names the text.
        /// </summary>
        uint Decode(string define, string text, short sada = 1)
        {
            uint v = 0;
            Assert.True(P.DecodeStrValue(Id(define), sada, text, ref v, ParamSource.Online, ParamFormat.Save), text);
            return v;
        }

        /// <summary>
        /// Decodes into set 0 and returns true when DecodeStrValue rejects the text.
        /// </summary>
        bool Refused(string define, string text)
        {
            uint v = 0;
            return !P.DecodeStrValue(Id(define), 0, text, ref v, ParamSource.Online, ParamFormat.Save);
        }

        /// <summary>
        /// Each row gives the language, the define, the input text, the expected raw value and the
        /// save text written back. PAR_MOT_INOM keeps one decimal, so 12.5 becomes 125. PAR_F_MIN
        /// keeps two and is signed, so -12.34 becomes -1234, stored as 0xFFFFFB2E. Option texts
        /// match regardless of case or by index. Bit lists read back sorted (DI3 | DI1 = bits 0 and
        /// 2 = 5). Dates and times pack decimal digits into hex nibbles, with century 20 giving a
        /// leading 1 and 19 a 0.
        /// </summary>
        [Theory]
        [InlineData("SKK", "PAR_MOT_INOM", "12.5", 125u, "12.5[A]")]
        [InlineData("SKK", "PAR_F_MIN", "-12.34 Hz", 0xFFFFFB2Eu, "-12.34[Hz]")]
        [InlineData("SKK", "ZOV_SW", "0x1F", 0x1Fu, "0x001F")]
        [InlineData("SKK", "PAR_START_SOURCE", "svorky di2", 2u, "Svorky DI2")]
        [InlineData("ENG", "PAR_START_SOURCE", "Terminals DI2", 2u, "Terminals DI2")]
        [InlineData("ENG", "PAR_START_SOURCE", "11", 11u, "Service program")]
        [InlineData("SKK", "PAR_START_SOURCE", "Servisný program", 11u, "Servisný program")]
        [InlineData("ENG", "PAR_DI_INVERT", "DI3 | di1", 5u, "DI1 | DI3")]
        [InlineData("ENG", "PAR_DI_INVERT", "12", 12u, "DI3 | DI4")]
        [InlineData("ENG", "PAR_DI_INVERT", "", 0u, "")]
        [InlineData("ENG", "PAR_DISP_SHORTCUT", "[6] DC voltage", 6u, "[6] DC voltage")]
        [InlineData("ENG", "PAR_DISP_SHORTCUT", "-", 65535u, "-")]
        [InlineData("ENG", "PAR_DISP_SHORTCUT", "999", 65535u, "-")]
        [InlineData("SKK", "ZOV_DATE", "2025-03-14", 0x01250314u, "2025-03-14")]
        [InlineData("SKK", "ZOV_DATE", "1999-12-31", 0x00991231u, "1999-12-31")]
        [InlineData("SKK", "ZOV_TIME", "08:05:30", 0x080530u, "08:05:30")]
        [InlineData("SKK", "PAR_IP_ADDR", "10.0.0.7", 0x0A000007u, "10.0.0.7")]
        public void ValueTextRoundTripsInSaveFormat(string lang, string define, string text, uint raw, string saved)
        {
            // lang is static and chooses which option texts are decoded and printed.
            ParamsColection.lang = lang;
            Assert.Equal(raw, Decode(define, text));
            // Tree.Save: SetValue from the device, GetStrValueFull(Save, squareDim) per set; ParamCSV decodes that text again.
            P.SetValue(Id(define), 1, raw);
            string line = P.GetStrValueFull(Id(define), 1, ParamSource.Online, ParamFormat.Save, true);
            Assert.Equal(saved, line);
            // The printed text must decode to the same raw value, so a saved file reloads
            // unchanged.
            Assert.Equal(raw, Decode(define, line));
        }

        // Limits as Tree.GetEdit compares them for INTEGER: signed Int of GetMin/GetMax.
        [Theory]
        [InlineData("PAR_AIN1_OFFSET", -230, 230, "-2.30 V", "2.30 V")]
        [InlineData("PAR_F_MIN", -40000, 40000, "-400.00 Hz", "400.00 Hz")]
        [InlineData("ZOV_TCHL", -400, 1500, "-40.0 °C", "150.0 °C")]
        [InlineData("PAR_MOT_INOM", 1, 9999, "0.1 A", "999.9 A")]
        [InlineData("PAR_MOVE", 0, int.MaxValue, "0x00000000", "0x7FFFFFFF")]
        public void IntegerLimitsRoundAndKeepTheirSign(string define, int min, int max, string minText, string maxText)
        {
            // GetMin and GetMax return raw words. Read as signed Int, negative limits stay
            // negative: PAR_AIN1_OFFSET's -2.30 V is -230 with two decimals.
            Assert.Equal(min, new Value_(P.GetMin(Id(define), 0)).Int);
            Assert.Equal(max, new Value_(P.GetMax(Id(define), 0)).Int);
            // Limit text uses the same scale and unit as values. PAR_MOVE has no scale and prints
            // its 0x7FFFFFFF maximum in hex.
            Assert.Equal(minText, P.GetStrMinFull(Id(define), 0, ParamSource.Online, ParamFormat.Save));
            Assert.Equal(maxText, P.GetStrMaxFull(Id(define), 0, ParamSource.Online, ParamFormat.Save));
        }

        [Theory]
        [InlineData("2.30", true)]
        [InlineData("-2.30", true)]
        [InlineData("-1.5", true)]
        [InlineData("2.31", false)]
        [InlineData("-2.31", false)]
        public void EditAcceptsOnlyValuesInsideTheLimits(string text, bool inRange)
        {
            short id = Id("PAR_AIN1_OFFSET");
            // Decoded into set 0. 2.31 becomes 231, one above the 230 maximum, and -2.31 becomes
            // -231, one below the minimum.
            int v = new Value_(Decode("PAR_AIN1_OFFSET", text, 0)).Int;
            // Signed comparison, so the negative minimum is compared correctly.
            bool ok = v >= new Value_(P.GetMin(id, 0)).Int && v <= new Value_(P.GetMax(id, 0)).Int;
            Assert.Equal(inRange, ok);
        }

        [Fact]
        public void TextThatIsNoValueIsRefused()
        {
            // An option name that is not in the list is refused, and so is an index past the last
            // option; 11 was accepted above.
            Assert.True(Refused("PAR_START_SOURCE", "Nowhere"));
            Assert.True(Refused("PAR_START_SOURCE", "12"));              // index past the options
            // DI9 is not one of the four inputs, and 16 sets bit 4, above the four bits used by
            // DI1 to DI4.
            Assert.True(Refused("PAR_DI_INVERT", "DI1 | DI9"));
            Assert.True(Refused("PAR_DI_INVERT", "16"));                 // mask past 4 options
            // A shortcut text with a closing bracket but no opening one is refused.
            Assert.True(Refused("PAR_DISP_SHORTCUT", "6]"));
            Assert.True(Refused("PAR_MOT_INOM", "ten"));
            Assert.True(Refused("ZOV_SW", "0xZZ"));
            // A month, an hour or an IP byte out of range is refused, and so is an IPv6 text.
            Assert.True(Refused("ZOV_DATE", "2025-13-01"));
            Assert.True(Refused("ZOV_TIME", "25:00:00"));
            Assert.True(Refused("PAR_IP_ADDR", "10.0.0.300"));
            Assert.True(Refused("PAR_IP_ADDR", "::1"));
        }
    }

    /// <summary>History records from the device decoded in both layouts and named as History.GetStrCode does.</summary>
    [Collection("ParamsLang")]
    public class ParamsHistoryTests
    {
        /// <summary>
        /// Builds one record of len words. The code goes in word 0, and the first and second 32-bit
        /// values go at words 2 and 4, low word first. Six ids start at idAt and six 32-bit values
        /// at valAt, low word first. With masterWords each id fills two words, as id and master.
        /// </summary>
        static ushort[] Record(int len, ushort code, uint first, uint second, int idAt, bool masterWords, short[] ids, uint[] values, int valAt)
        {
            var w = new ushort[len];
            w[0] = code;
            w[2] = (ushort)first; w[3] = (ushort)(first >> 16);
            w[4] = (ushort)second; w[5] = (ushort)(second >> 16);
            for (int j = 0; j < 6; j++)
            {
                if (masterWords) { w[idAt + 2 * j] = (ushort)ids[j]; w[idAt + 2 * j + 1] = (ushort)ids[j]; }
                else w[idAt + j] = (ushort)ids[j];
                w[valAt + 2 * j] = (ushort)values[j]; w[valAt + 2 * j + 1] = (ushort)(values[j] >> 16);
            }
            return w;
        }

        static string CodeText(DeviceDef def, ushort code)
        {
            // Finds the flag parameter for a history code. Each band of shiftHistory codes has its
            // own name, and each further 32 codes in a band add a suffix starting at 2. Code 2
            // gives band 0, word 0, the first name with no suffix, and bit 1 << 2 = 4, whose flag
            // text is the code's name.
            int band = code / def.shiftHistory, word = code % def.shiftHistory / 32;
            string flag = DeviceDef.shiftHistoryName[band] + (word != 0 ? (word + 1).ToString() : "");
            return def.Params.GetStrValue(def.Params.DefineToId(flag), 0, 1u << code % 32, ParamSource.Online);
        }

        [Fact]
        public void DriveRecordsUseLayoutZero()
        {
            DeviceDef def = ParamsDefinitionTests.Drive();
            ParamsColection p = def.Params;
            ParamsColection.lang = "ENG";
            // Drive records are 30 words long.
            Assert.Equal(30, HistoryValues.GetHistoryLen(def));
            short udc = p.DefineToId("ZOV_UDC"), text = p.DefineToId("PAR_HIS_TEXT");
            var ids = new short[] { udc, p.DefineToId("ZOV_TCHL"), text, -1, -1, -1 };
            // 0xFFFFFFF6 is -10, which ZOV_TCHL's one decimal prints as -1.0. 5605 prints as 560.5
            // V.
            var vals = new uint[] { 5605, 0xFFFFFFF6, 2, 0, 0, 0 };
            // Layout 0: time (words 2-3) before date (4-5), ids from word 6, values from word 12.
            var data = Record(30, 2, 0x143015, 0x01250314, 6, false, ids, vals, 12)
                .Concat(Record(30, 257, 0x000001, 0x01250315, 6, false, ids, vals, 12)).Concat(new ushort[7]).ToArray();
            var his = new HistoryValues(1020, 2);
            // 67 words in all: two full records plus 7 words, too few for a third record.
            Assert.True(his.AddItems(0, data, def));
            HistoryItem a = his.Items[0];
            // Time 0x143015 and date 0x01250314 print as 14:30:15 and 2025-03-14, one decimal
            // digit per hex nibble.
            Assert.Equal("2025-03-14 14:30:15", p.GetStrDate(a.date, "d", ParamFormat.Save) + " " + p.GetStrTime(a.time, ParamFormat.Save));
            // Layout 0 has one word per id, and those ids are read into Master.
            Assert.Equal(ids, a.Master);
            Assert.Equal("560.5 V", p.GetStrValueFull(a.Master[0], 0, a.Value[0], ParamSource.Online, ParamFormat.Save));
            Assert.Equal("-1.0", p.GetStrValue(a.Master[1], 0, a.Value[1], ParamSource.Online, ParamFormat.Save));
            // PAR_HIS_TEXT's value 2 prints as its option text.
            Assert.Equal("Start from terminals", p.GetStrValue(a.Master[2], 0, a.Value[2]));
            Assert.Equal(("Overcurrent", "Low voltage"), (CodeText(def, a.code), CodeText(def, his.Items[1].code)));
            Assert.False(his.AddItems(1, data, def));                     // all or nothing past the end
        }

        [Theory]
        [InlineData((ushort)9, 1000u, (ushort)4098, "Low state of charge")]
        [InlineData((ushort)13, 1100u, (ushort)516, "Fault reset")]
        public void BmsAndFpgaRecordsUseLayoutOne(ushort type, uint rawVersion, ushort code, string codeText)
        {
            DeviceDef def = ParamsDefinitionTests.Load(type, rawVersion);
            ParamsColection p = def.Params;
            ParamsColection.lang = "ENG";
            // BMS and FPGA records are 32 words long.
            Assert.Equal(32, HistoryValues.GetHistoryLen(def));
            short text = p.DefineToId("PAR_HIS_TEXT"), sw = p.DefineToId("ZOV_SW");
            var ids = new short[] { sw, text, -1, -1, -1, -1 };
            // Layout 1: date (words 2-3) before time (4-5), id/master pairs from word 8, values from word 20.
            var his = new HistoryValues(0, 1);
            // ZOV_SW's value 0x0401 prints as four hex digits.
            Assert.True(his.AddItems(0, Record(32, code, 0x01251231, 0x235959, 8, true, ids, new uint[] { 0x0401, 1, 0, 0, 0, 0 }, 20), def));
            HistoryItem a = his.Items[0];
            Assert.Equal(("2025-12-31", "23:59:59"), (p.GetStrDate(a.date, "d", ParamFormat.Save), p.GetStrTime(a.time, ParamFormat.Save)));
            // Id and Master both receive the ids, because masterWords wrote each id twice.
            Assert.Equal(ids, a.Id);
            Assert.Equal(ids, a.Master);
            Assert.Equal("0x0401", p.GetStrValue(a.Master[0], 0, a.Value[0]));
            Assert.Equal(codeText, CodeText(def, a.code));
        }
    }

    /// <summary>The EnDat page's embedded table, read the way endat.xaml.cs Init reads it.</summary>
    public class ParamsEnDatResourceTests
    {
        [Fact]
        public void EnDatTableIsEmbeddedInTheFormThePageParses()
        {
            using Stream stream = typeof(ParamsColection).Assembly.GetManifestResourceStream("ALVOTOR.Resources.endat.xml");
            // Null here means the table is not embedded under this resource name.
            Assert.NotNull(stream);
            var doc = new XmlDocument();
            doc.Load(stream);
            var memory = new Dictionary<(ushort, byte), byte>();
            var oem = new List<short>();
            int blocks = 0;
            // Each group needs a name, an index from 1 to 3 and a type of 1 or 2. Each child is an
            // entry whose hex code keys its addresses.
            foreach (XmlNode gr in doc.GetElementsByTagName("group"))
            {
                Assert.NotNull(gr.Attributes.GetNamedItem("name"));
                Assert.InRange(short.Parse(gr.Attributes.GetNamedItem("index").InnerText), 1, 3);
                Assert.InRange(short.Parse(gr.Attributes.GetNamedItem("type").InnerText), 1, 2);
                foreach (XmlNode mrs in gr.ChildNodes)
                {
                    ushort code = ushort.Parse(mrs.Attributes.GetNamedItem("code").InnerText, System.Globalization.NumberStyles.HexNumber);
                    // An entry with no children is an OEM area. It holds only an index into mem,
                    // which is checked below.
                    if (mrs.ChildNodes.Count == 0)
                    {
                        oem.Add(short.Parse(mrs.Attributes.GetNamedItem("memory").InnerText, System.Globalization.NumberStyles.HexNumber));
                        continue;
                    }
                    foreach (XmlNode adr in mrs.ChildNodes)
                    {
                        byte a = byte.Parse(adr.Attributes.GetNamedItem("adr").InnerText, System.Globalization.NumberStyles.HexNumber);
                        byte size = byte.Parse(adr.Attributes.GetNamedItem("size").InnerText, System.Globalization.NumberStyles.HexNumber);
                        Assert.NotEqual("", adr.InnerText);
                        // The key is (code, address), so a repeated pair keeps the last size while
                        // blocks still counts both.
                        memory[(code, a)] = size;
                        blocks++;
                    }
                }
            }
            Assert.True(blocks > 5);
            Assert.True(memory.ContainsKey((0xA1, 0x08)));                        // the version entry
            // OEM areas take their ranges from two words of memory[0..2] = A1/09, A1/0B, BD/18.
            var mem = new[] { (0xA1, 0x09), (0xA1, 0x0B), (0xBD, 0x18) };
            Assert.NotEmpty(oem);
            // Each OEM index must select one of the three mem entries, and that entry's size must
            // be at least 2. An index above 2 throws and fails the test.
            foreach (short m in oem)
                Assert.True(memory[((ushort)mem[m].Item1, (byte)mem[m].Item2)] >= 2);
        }
    }

    /// <summary>8-bit firmware images keep their width on blocks split at 64K and sector ends.</summary>
    public class ParamsFileHexTests
    {
        /// <summary>
        /// Builds one Intel HEX record: length, 16-bit address with the high byte first, type,
        /// data, and a checksum byte that makes all the bytes sum to 0 mod 256. Only the low 16
        /// bits of adr are written.
        /// </summary>
        static string Rec(uint adr, byte type, params byte[] data)
        {
            var b = new List<byte> { (byte)data.Length, (byte)(adr >> 8), (byte)adr, type };
            b.AddRange(data);
            b.Add((byte)(-b.Sum(x => x) & 0xFF));
            return ":" + string.Concat(b.Select(x => x.ToString("X2"))) + "\n";
        }

        [Fact]
        public void SplitBlocksKeepBit8()
        {
            // Data width 8 and three sectors: A covers 0 to 3, B runs up to 0xFFFF, and C starts
            // at 0x10000.
            var cfg = new FileSectorCfg(new StreamReader(new MemoryStream(Encoding.ASCII.GetBytes(
                "[DATAWIDE]\n8\n[SECTOR]\nA;0x0000;0x0003\nB;0x0004;0xFFFF\nC;0x10000;0x1FFFF\n"))));
            Assert.True(cfg.bit8);
            // Six bytes at 0, four bytes at 0xFFFE, then an end-of-file record. The first record
            // runs from sector A into B after 4 bytes, and the second crosses 0x10000 after 2
            // bytes, so both are split.
            string hex = Rec(0, 0, 1, 2, 3, 4, 5, 6) + Rec(0xFFFE, 0, 7, 8, 9, 10) + Rec(0, 1);
            var file = new FileHex(new StreamReader(new MemoryStream(Encoding.ASCII.GetBytes(hex))), cfg.sectors, false, cfg.bit8);
            Assert.Equal("", file.msg);
            // 0..3 (sector A), 4..5 (B, sector split), 0xFFFE..0xFFFF (B), 0x10000..0x10001 (C, 64K split)
            Assert.Equal(new uint[] { 0, 4, 0xFFFE, 0x10000 }, file.HexData.Select(b => b.adr));
            // The split-off tail keeps its byte values 9 and 10, one per ushort.
            Assert.Equal(new ushort[] { 9, 10 }, file.HexData[3].data);
            // Every block keeps bit8 and useWait, whether it was split or not.
            Assert.All(file.HexData, b => Assert.True(b.bit8 && b.useWait));
        }
    }
}
