/*
 * Holds one device's parameter definitions, read from an XML definition file and indexed both by
 * numeric Id and by define string, together with the raw 32-bit values of every parameter for each
 * value source and each set (Sada). The constructor must run its loading steps in a fixed order:
 * read parameters, repair the Next/Child tree and assign Root links, read dimensions and
 * attribute-bit names, retype date and time values, derive inherited attributes, register change
 * callbacks, then load defaults. Callers write raw words through SetValue and read them back
 * through GetValue. The GetStr* and Decode* methods turn those words into text and back. Before
 * choosing a format, they resolve SETVALUE_DPAR and SHORTCUT indirection with GetMaster. Callbacks
 * held in listFunc run after each write and keep linked shortcut parameters in step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ALVOTOR.Tools;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Net;
using System.Net.Sockets;
using System.Linq;

namespace ALVOTOR.Params
{
    /// <summary>
    /// Instances are built through CreateParam, which caches the result on DeviceDef.Params, so a
    /// device definition loads its XML file once.
    /// </summary>
    public class ParamsColection
    {
        /// <summary>
        /// Lookup table for the callbacks on PAR_AIN1_UNIT and PAR_AIN2_UNIT. The written value is
        /// used directly as the index, so it has to be below the 13 entries. Example: value 3
        /// selects "PAR_UNIT_V", whose Id is then written into the matching shortcut. A define
        /// missing from the file resolves to -1, which becomes 0xFFFFFFFF after the UInt32 cast.
        /// </summary>
        private static String[] UNIFREME_AIN_UNIT_ID = { "PAR_UNIT_", "PAR_UNIT_HZ", "PAR_UNIT_POMER", "PAR_UNIT_V", "PAR_UNIT_A", "PAR_UNIT_W", "PAR_UNIT_C",
            "PAR_UNIT_KPA", "PAR_UNIT_BAR", "PAR_UNIT_AT", "PAR_UNIT_CM", "PAR_UNIT_M3_H", "PAR_UNIT_OHM"};
        /// <summary>
        /// Lookup table for the PAR_AO1_SOURCE callback, indexed by the written value. It has 8
        /// entries, so valid values run from 0 to 7.
        /// </summary>
        private static String[] UNIFREME_AO_UNIT_ID = { "PAR_UNIT_HZ", "PAR_UNIT_A", "PAR_UNIT_RPM", "PAR_UNIT_W", "PAR_UNIT_NM", "ZOV_BIN",
            "PAR_DATA1", "ZOV_SW" };
        /// <summary>
        /// Lookup table for the PAR_PR_AKTUALNA_SOURCE callback. It has two entries, so only the
        /// values 0 and 1 index it.
        /// </summary>
        private static String[] UNIFREME_PR_ID = { "PAR_AIN1_SHORTCUT", "PAR_AIN2_SHORTCUT" };

        /// <summary>
        /// Main index from parameter Id to definition. Negative Ids never get in, because
        /// readParams skips them. As a result, lookups of -1 or (Int16)65535 always miss.
        /// </summary>
        private SortedDictionary<Int16, ParamDef> listId;
        /// <summary>
        /// Second index over the same ParamDef objects, keyed by define string. DefineToId and the
        /// placeholder expansion in Pretty use it.
        /// </summary>
        private SortedDictionary<String, ParamDef> listDef;
        /// <summary>
        /// Change callbacks keyed by parameter Id. addFunc always creates this dictionary, even
        /// when it registers nothing, so the ContainsKey checks in SetValue, IsFunc and
        /// setParamDefault never see null.
        /// </summary>
        private SortedDictionary<Int16, delegateChangeFunc> listFunc;
        /// <summary>
        /// Dimension table in file order. ParamDef.Dimension is a position in this list, so the
        /// order of the &lt;dimension&gt; elements in the XML is significant.
        /// </summary>
        private List<ParamDim> dimensions;
        /// <summary>
        /// Names of the attribute bits in file order. The position of an entry equals its bit
        /// number in ParamDef.AttribAll.
        /// </summary>
        private List<String> attribDef;
        /// <summary>
        /// Key used to pick the localized text from every Name, Desc, ValDesc, Options and Dim
        /// dictionary. It is static, so changing it affects all loaded devices at once.
        /// </summary>
        public static String lang = "SKK";
        /// <summary>
        /// Number of sets, copied from the device definition. It bounds every loop that writes to
        /// all sets or compares across sets.
        /// </summary>
        public Int16 maxSada;
        /// <summary>
        /// Formatting cultures indexed by (int)ParamFormat. Index 0 captures the current culture
        /// once, when the type is initialized. Indices 1 to 3 are separate sk-SK instances, so the
        /// static constructor can tailor each one without affecting the others.
        /// </summary>
        private static CultureInfo[] ci = { CultureInfo.CurrentCulture, new CultureInfo("sk-SK"), new CultureInfo("sk-SK"), new CultureInfo("sk-SK"),
            new CultureInfo("en-150"), new CultureInfo("pl-PL")};

        /// <summary>
        /// Adjusts the shared cultures once before first use. Every later number and date
        /// formatting or parsing call that passes ci[(int)Format] sees these settings.
        /// </summary>
        static ParamsColection()
        {
            // Culture 1 puts the four-digit year first, separates date parts with dashes, uses
            // zero-padded 24-hour time, has no digit grouping and uses a period as the decimal
            // mark. Because "/" in a pattern is replaced by DateSeparator, "yyyy/MM/dd" prints
            // with dashes.
            ci[1].DateTimeFormat.DateSeparator = "-";
            ci[1].DateTimeFormat.TimeSeparator = ":";
            ci[1].DateTimeFormat.LongDatePattern = "yyyy/MM/dd";
            ci[1].DateTimeFormat.ShortDatePattern = "yyyy/MM/dd";
            ci[1].DateTimeFormat.LongTimePattern = "HH:mm:ss";
            ci[1].DateTimeFormat.ShortTimePattern = "HH:mm:ss";
            ci[1].NumberFormat.NumberGroupSeparator = "";
            ci[1].NumberFormat.NumberDecimalSeparator = ".";
            // Culture 2 prints day, month and time parts without leading zeros, separates date
            // parts with dots, has no digit grouping and uses a comma as the decimal mark.
            ci[2].DateTimeFormat.DateSeparator = ".";
            ci[2].DateTimeFormat.TimeSeparator = ":";
            ci[2].DateTimeFormat.LongDatePattern = "d/M/yyyy";
            ci[2].DateTimeFormat.ShortDatePattern = "d/M/yyyy";
            ci[2].DateTimeFormat.LongTimePattern = "H:m:s";
            ci[2].DateTimeFormat.ShortTimePattern = "H:m:s";
            ci[2].NumberFormat.NumberGroupSeparator = "";
            ci[2].NumberFormat.NumberDecimalSeparator = ",";
            // For cultures 3 to 5 the long date pattern is set to the short one. As a result, the
            // "D" specifier used by GetStrDate and tried by DecodeDate yields the short date form
            // there.
            ci[3].DateTimeFormat.LongDatePattern = ci[3].DateTimeFormat.ShortDatePattern;
            ci[4].DateTimeFormat.LongDatePattern = ci[4].DateTimeFormat.ShortDatePattern;
            ci[5].DateTimeFormat.LongDatePattern = ci[5].DateTimeFormat.ShortDatePattern;
        }

        /// <summary>
        /// Registers change callbacks only for definition files named "unifreme" at version 1070 or
        /// later. Each callback takes the written value, looks up a define in one of the tables
        /// above, and writes that define's Id into the related shortcut for the same set and
        /// source. It must run after readParams so that the defines resolve, and before
        /// setParamDefault, which splits parameters by whether they have a callback.
        /// </summary>
        private void addFunc(DeviceDef def)
        {
            listFunc = new SortedDictionary<Int16, delegateChangeFunc>();
            if (def.File == "unifreme" && def.Version >= 1070)
            {
                // The key is resolved once, at registration, but the shortcut Id and the table
                // entry are looked up again each time the callback runs. The nested SetValue
                // targets a shortcut that has no callback of its own, so the chain stops after one
                // write.
                listFunc.Add(DefineToId("PAR_AIN1_UNIT"), (Id, Sada, Value, Source) => { SetValue(DefineToId("PAR_AIN1_SHORTCUT"), Sada, (UInt32)DefineToId(UNIFREME_AIN_UNIT_ID[Value]), Source); });
                listFunc.Add(DefineToId("PAR_AIN2_UNIT"), (Id, Sada, Value, Source) => { SetValue(DefineToId("PAR_AIN2_SHORTCUT"), Sada, (UInt32)DefineToId(UNIFREME_AIN_UNIT_ID[Value]), Source); });
                listFunc.Add(DefineToId("PAR_AO1_SOURCE"), (Id, Sada, Value, Source) => { SetValue(DefineToId("PAR_AO1_SHORTCUT"), Sada, (UInt32)DefineToId(UNIFREME_AO_UNIT_ID[Value]), Source); });
                listFunc.Add(DefineToId("PAR_PR_AKTUALNA_SOURCE"), (Id, Sada, Value, Source) => { SetValue(DefineToId("PAR_PR_SHORT"), Sada, (UInt32)DefineToId(UNIFREME_PR_ID[Value]), Source); });
            }
        }

        // Vracia ID pre premennú s danou definíciou
        public Int16 DefineToId(String Define)
        {
            // An unknown define gives -1, which is never a stored Id. Passing the result straight
            // to the other methods therefore falls into their unknown-Id branches.
            if (listDef.ContainsKey(Define)) return listDef[Define].Id;
            else return (-1);
        }

        // Vracia true ak je existuje premenná s daným ID
        public Boolean IsParam(Int16 Id)
        {
            if (!listId.ContainsKey(Id)) return false; else return true;
        }

        // Vracia premennú s uvedeným ID, alebo null pre neplatné ID
        public ParamDef GetParam(Int16 Id)
        {
            if (listId.ContainsKey(Id)) return listId[Id];
            else return null;
        }

        // Nastavuje aktualnu hodnotu pre danú premennú na danej súprave
        public void SetValue(Int16 Id, Int16 Sada, UInt32 Value, ParamSource Source = ParamSource.Online)
        {
            // Writes to an unknown Id are dropped without any signal. After each stored word, the
            // parameter's change callback, if present, runs with the same set and source.
            if (listId.ContainsKey(Id))
            {
                // A parameter with the One attribute has a single value shared by all sets. The
                // given Sada is ignored, and the word is written into sets 0 to maxSada-1 with one
                // callback call per set.
                if (listId[Id].Attrib.One)
                {
                    for (Int16 i = 0; i < maxSada; i++)
                    {
                        listId[Id].Value[(int)Source, i] = Value;
                        if (listFunc.ContainsKey(Id)) listFunc[Id](Id, i, Value, Source);
                    }
                }
                else
                {
                    listId[Id].Value[(int)Source, Sada] = Value;
                    if (listFunc.ContainsKey(Id)) listFunc[Id](Id, Sada, Value, Source);
                }
            }
        }

        // Nastavuje aktualnu hodnotu pre danú premennú
        public void SetValue(ParamValue Param, ParamSource Source = ParamSource.Online)
        {
            SetValue(Param.Id, Param.Sada, Param.Value.Uint, Source);
        }

        // Nastavuje aktualnu hodnotu pre zoznam premenných
        public void SetValues(List<ParamValue> ListParams, ParamSource Source = ParamSource.Online)
        {
            // Each item carries its own Id and set. The items are applied in list order, so a
            // later duplicate overwrites an earlier one.
            foreach (ParamValue item in ListParams)
            {
                SetValue(item.Id, item.Sada, item.Value.Uint, Source);
            }
        }

        // Nastavuje aktualnu hodnotu pre blok premenných
        public void SetValues(ParamValues Values, ParamSource Source = ParamSource.Online)
        {
            // Values.Values holds consecutive Ids starting at Values.Id, all in the same set. For
            // example, Id 10 with three words writes Ids 10, 11 and 12. Gaps in the Id range are
            // skipped silently by SetValue.
            Int16 Id = Values.Id;
            for (int i = 0; i < Values.Values.Length; i++)
            {
                SetValue(Id, Values.Sada, Values.Values[i].Uint, Source);
                Id++;
            }
        }

        // Vracia v ZOVBIN-e aktualnu hodnotu pre danú premennú na danej súprave
        public UInt32 GetValue(Int16 Id, Int16 Sada, ParamSource Source = ParamSource.Online)
        {
            // Returns the stored raw word without resolving the master or converting the type. An
            // unknown Id reads as 0.
            if (!listId.ContainsKey(Id)) return (0);
            else return (listId[Id].Value[(int)Source, Sada]);
        }

        // Nacitava aktualnu hodnotu pre blok premenných
        public void GetValues(ParamValues Values, ParamSource Source = ParamSource.Online)
        {
            // Fills the caller's array in place with consecutive Ids starting at Values.Id.
            // Unknown Ids in the range read as 0.
            Int16 Id = Values.Id;
            for (int i = 0; i < Values.Values.Length; i++)
            {
                Values.Values[i].Uint = GetValue(Id, Values.Sada, Source);
                Id++;
            }
        }

        // Vracia int aktualnu hodnotu pre danú premennú na danej súprave
        public int GetIntValue(Int16 Id, Int16 Sada, ParamSource Source = ParamSource.Online)
        {
            // The raw word is taken from the requested Id, but the interpretation comes from the
            // master's type. A SETVALUE_DPAR parameter is therefore read as a number of whatever
            // parameter its chain leads to.
            if (!listId.ContainsKey(Id)) return (0);
            else
            {
                ParamValue value = new ParamValue(Id, Sada, listId[Id].Value[(int)Source, Sada]);
                Id = GetMaster(Id, Sada, Source);
                switch (listId[Id].Type)
                {
                    // Structural and command types carry no numeric value and read as 0.
                    case "ROOT":
                    case "WINDOW":
                    case "COMMAND":
                    case "EVENT":
                    case "MEMVALUE":
                    case "COMMANDENUM": return 0;

                    // Packed or index types return their stored word unchanged, reinterpreted as a
                    // signed int, without any scaling.
                    case "DATE":
                    case "TIME":
                    case "ENUM":
                    case "BITENUM":
                    case "SHORTCUT":
                    case "IPADDRESS":
                    case "MACADDRESS":
                    case "PRODUCTIONNUMBER": return value.Value.Int;

                    default:
                        String dim = GetDimension(listId[Id]);
                        // Dimensions "x", "io3", "io6" and "U" mark raw bit or unsigned words, so
                        // no decimal scaling is applied. A "*" dimension hides its value and reads
                        // as 0.
                        if (dim == "x" || dim == "io3" || dim == "io6" || dim == "U") return value.Value.Int;
                        if (dim == "*") return 0;
                        // INTEGER values are stored as fixed-point numbers scaled by 10^Digit. For
                        // example, stored 1234 with Digit 2 becomes 12.34, and the int cast
                        // truncates it to 12.
                        if (listId[Id].Type == "INTEGER") return (int)(value.Value.Int / Math.Pow(10, listId[Id].Digit));
                        // Float-stored types are cast with truncation toward zero, so 12.7 gives
                        // 12 and -12.7 gives -12.
                        if (listId[Id].Type == "CONSTANT" || listId[Id].Type == "SETVALUE" || listId[Id].Type == "CALCULATE" ||
                            listId[Id].Type == "SETVALUE_DMM" || listId[Id].Type == "SETVALUE_DMIN" || listId[Id].Type == "SETVALUE_DMAX" || listId[Id].Type  == "SETVALUE_DPAR") return (int)value.Value.Flt;
                        return 0;
                }
            }
        }

        // Vracia float aktualnu hodnotu pre danú premennú na danej súprave
        public double GetFltValue(Int16 Id, Int16 Sada, ParamSource Source = ParamSource.Online)
        {
            // Uses the same type dispatch as GetIntValue but keeps the fraction. For example,
            // INTEGER 1234 with Digit 2 returns 12.34, and float types return the stored float
            // widened to double.
            if (!listId.ContainsKey(Id)) return (0);
            else
            {
                ParamValue value = new ParamValue(Id, Sada, listId[Id].Value[(int)Source, Sada]);
                Id = GetMaster(Id, Sada, Source);
                switch (listId[Id].Type)
                {
                    case "ROOT":
                    case "WINDOW":
                    case "COMMAND":
                    case "EVENT":
                    case "MEMVALUE":
                    case "COMMANDENUM": return 0;

                    case "DATE":
                    case "TIME":
                    case "ENUM":
                    case "BITENUM":
                    case "SHORTCUT":
                    case "IPADDRESS":
                    case "MACADDRESS":
                    case "PRODUCTIONNUMBER": return value.Value.Int;

                    default:
                        String dim = GetDimension(listId[Id]);
                        if (dim == "x" || dim == "io3" || dim == "io6" || dim == "U") return value.Value.Int;
                        if (dim == "*") return 0;
                        if (listId[Id].Type == "INTEGER") return (value.Value.Int / Math.Pow(10, listId[Id].Digit));
                        if (listId[Id].Type == "CONSTANT" || listId[Id].Type == "SETVALUE" || listId[Id].Type == "CALCULATE" ||
                            listId[Id].Type == "SETVALUE_DMM" || listId[Id].Type == "SETVALUE_DMIN" || listId[Id].Type == "SETVALUE_DMAX" || listId[Id].Type  == "SETVALUE_DPAR") return (value.Value.Flt);

                        return 0;
                }
            }
        }

        // Vracia v textovom fromáte cislo aktualnej hodnoty pre danú premennú na danej súprave
        public string GetStrNumber(Int16 Id, Int16 Sada, ParamSource Source = ParamSource.Online, ParamFormat Format = ParamFormat.Current)
        {
            // An unknown Id gives an empty string here but "0" from the value overload below.
            if (!listId.ContainsKey(Id)) return ("");
            else return GetStrNumber(Id, Sada, listId[Id].Value[(int)Source, Sada], Source, Format);
        }

        // Vracia v textovom fromáte cislo danej hodnoty pre danú premennú na danej súprave
        public string GetStrNumber(Int16 Id, Int16 Sada, UInt32 Value, ParamSource Source = ParamSource.Online, ParamFormat Format = ParamFormat.Current)
        {
            // Produces a plain number without units or enum texts. Unlike GetStrValue, enum, date
            // and address types print their raw integer.
            if (!listId.ContainsKey(Id)) return ("0");
            else
            {
                ParamValue value = new ParamValue(Id, Sada, Value);
                Id = GetMaster(Id, Sada, Source);
                switch (listId[Id].Type)
                {
                    case "ROOT":
                    case "WINDOW":
                    case "COMMAND":
                    case "EVENT":
                    case "MEMVALUE":
                    case "COMMANDENUM": return ("0");

                    case "DATE":
                    case "TIME":
                    case "ENUM":
                    case "BITENUM":
                    case "SHORTCUT":
                    case "IPADDRESS":
                    case "MACADDRESS":
                    case "PRODUCTIONNUMBER": return (value.Value.Int.ToString());

                    default:
                        String dim = GetDimension(listId[Id]);
                        if (dim == "x" || dim == "io3" || dim == "io6" || dim == "U") return (value.Value.Int.ToString());
                        if (dim == "*") return ("0");
                        // The format string "F" plus Digit fixes the number of decimals. For
                        // example, stored -505 with Digit 1 prints -50.5, using the decimal mark
                        // of the chosen culture.
                        if (listId[Id].Type == "INTEGER") return ((value.Value.Int / Math.Pow(10, listId[Id].Digit)).ToString(String.Format("F{0:}", listId[Id].Digit), ci[(int)Format]));
                        if (listId[Id].Type == "CONSTANT" || listId[Id].Type == "SETVALUE" || listId[Id].Type == "CALCULATE" ||
                            listId[Id].Type == "SETVALUE_DMM" || listId[Id].Type == "SETVALUE_DMIN" || listId[Id].Type == "SETVALUE_DMAX" || listId[Id].Type  == "SETVALUE_DPAR")
                        {
                            double tReal = value.Value.Flt;
                            // NaN is written as the literal "NaN" rather than the culture's NaN
                            // symbol, so the text is the same for every ParamFormat.
                            if (Double.IsNaN(tReal))
                            {
                                return "NaN";
                            }
                            return (tReal.ToString(String.Format("F{0:}", listId[Id].Digit), ci[(int)Format]));
                        }
                        return ("0");
                }
            }
        }

        // Vracia v textovom fromáte aktualnu hodnotu pre danú premennú na danej súprave
        public string GetStrValue(Int16 Id, Int16 Sada, ParamSource Source = ParamSource.Online, ParamFormat Format = ParamFormat.Current)
        {
            if (!listId.ContainsKey(Id)) return ("");
            else return GetStrValue(Id, Sada, listId[Id].Value[(int)Source, Sada], Source, Format);
        }

        // Vracia v textovom fromáte aktualnu hodnotu pre danú premennú a hodnotu X  na danej súprave
        public string GetStrValue(Int16 Id, Int16 Sada, UInt32 Value, ParamSource Source = ParamSource.Online, ParamFormat Format = ParamFormat.Current)
        {
            // The value is formatted by its own master's type. This lets GetStrMin and GetStrMax
            // pass a computed bound through here and get the same format as the current value.
            if (!listId.ContainsKey(Id)) return ("");
            else
            {
                ParamValue value = new ParamValue(Id, Sada, Value);
                Id = GetMaster(Id, Sada, Source);
                switch (listId[Id].Type)
                {
                    case "ROOT":
                    case "WINDOW":
                    case "COMMAND":
                    case "EVENT":
                    case "MEMVALUE":
                    case "COMMANDENUM": return ("");

                    // GetMaster returns the original Id when a SETVALUE_DPAR chain cannot be
                    // resolved, so this case only sees unresolved parameters.
                    case "SETVALUE_DPAR": return "-";
                    
                    case "SHORTCUT":
                        {
                            // For a shortcut, the word is the target Id. Output looks like "[12]
                            // Name", which is the shape the SHORTCUT branch of DecodeStrValue
                            // accepts back. The marker 65535 casts to -1, is never an Id, and
                            // prints as "-".
                            if (!listId.ContainsKey((Int16)Value))
                                return "-";
                            else
                            {
                                return "[" + Value.ToString() + "] " + GetName((Int16)Value);
                            }
                        }
                    case "ENUM": return (GetOption(listId[Id], (Int16)Value));
                    // Bit i selects option i, and selected options are joined with " | ". With
                    // options A, B and C, the value 5 prints "A | C". Bits at or above the option
                    // count are ignored, and 0 gives an empty string.
                    case "BITENUM":
                        {
                            string result = "";
                            for (Int16 i = 0; i < listId[Id].Options.Count; i++)
                            {
                                if ((Value & (1 << i)) != 0)
                                {
                                    if (result != "")
                                        result += " | ";
                                    result += GetOption(listId[Id], i);
                                }
                            }
                            return result;                                
                        }
                    // DATE and TIME are packed decimal digits, one per 4-bit nibble, and are
                    // decoded by GetStrDate and GetStrTime.
                    case "DATE": return GetStrDate(value.Value.Uint, "D", Format);
                    case "TIME": return GetStrTime(value.Value.Uint , Format);
                    case "IPADDRESS": return GetStrIP(value.Value.Uint);
                    case "MACADDRESS": return GetStrMAC(value.Value.Uint);
                    case "PRODUCTIONNUMBER": return GetStrProdNumber(value.Value.Uint);

                    default:
                        String dim = GetDimension(listId[Id]);
                        // The hex width of an INTEGER with dimension "x" follows its maximum. With
                        // Max 0x3FF, the value 10 prints as "0x00A". A value above Max falls back
                        // to 4 hex digits when below 65536 and 8 otherwise.
                        if (dim == "x" && listId[Id].Type == "INTEGER")
                        {
                            UInt32 Max = GetMax(Id, Sada, Source);
                            int digit = (Value <= Max) ? Max.ToString("X").Length : ((Value < 65536) ? 4 : 8);
                            return "0x" + Value.ToString("X" + digit.ToString());
                        }
                        // Other bit-like dimensions print 4 hex digits for small words and 8 for
                        // large ones, prefixed with "0x".
                        if (dim == "x" || dim == "io3" || dim == "io6") return "0x" + ((Value < 65535) ? Value.ToString("X4") : Value.ToString("X8"));
                        if (dim == "U") return (Value.ToString());
                        // Values with the "*" dimension are never shown. DecodeStrValue packs
                        // their characters instead.
                        if (dim == "*") return ("****");
                        if (listId[Id].Type == "INTEGER") return ((value.Value.Int / Math.Pow(10, listId[Id].Digit)).ToString(String.Format("F{0:}", listId[Id].Digit), ci[(int)Format]));
                        if (listId[Id].Type == "CONSTANT" || listId[Id].Type == "SETVALUE" || listId[Id].Type == "CALCULATE" ||
                            listId[Id].Type == "SETVALUE_DMM" || listId[Id].Type == "SETVALUE_DMIN" || listId[Id].Type == "SETVALUE_DMAX")
                        {
                            double tReal = value.Value.Flt;
                            if (Double.IsNaN(tReal))
                            {
                                return "NaN";
                            }
                            return (tReal.ToString(String.Format("F{0:}", listId[Id].Digit), ci[(int)Format]));
                        }
                        // "???" marks a type that none of the branches above handles.
                        return ("???");
                }
            }
        }

        // Vracia hodnotu dátumu takú aká je v buňke ako textový dátum podla Value
        public string GetStrDate(UInt32 Value, String modifier = "D", ParamFormat Format = ParamFormat.Current)
        {
            // Each field is two decimal digits in two nibbles. Bits 0 to 7 hold the day, 8 to 15
            // the month and 16 to 23 the year within a century. For example, the day byte 0x15
            // gives 15.
            int day = (int)((Value & 0xf) + 10 * ((Value >> 4) & 0x0f));
            int month = (int)(((Value >> 8) & 0xf) + 10 * ((Value >> 12) & 0x0f));
            // The nibble at bit 24 adds 100 per unit to the base year 1900. This mirrors
            // DecodeDate, which stores 1 there for years from 2000 onward.
            int year = (int)(1900 + ((Value >> 16) & 0xf) + 10 * ((Value >> 20) & 0x0f) + 100 * ((Value >> 24) & 0x0f));
            DateTime tDate;
            
            // Out-of-range fields fall back to the first day of 1900 instead of throwing.
            if ((year < 0) || (year > 9999) || (month < 1) || (month > 12) || (day < 1) || (day > 31))
                tDate = new DateTime(1900,1,1);
            else
            {
                // Fields that each pass the range check can still form an impossible day, such as
                // day 31 in a 30-day month. The DateTime constructor throws for those, and the
                // catch applies the same fallback.
                try
                {
                    tDate = new DateTime(year, month , day);
                }
                catch
                {
                    tDate = new DateTime(1900, 1, 1);
                }
            }
            // The default "D" uses LongDatePattern, which the static constructor set explicitly
            // for cultures 1 and 2 and made equal to the short pattern for cultures 3 to 5.
            return tDate.ToString(modifier, ci[(int)Format]);
        }

        // Vracia hodnotu času takú aká je v buňke ako textový čas podla Value
        public string GetStrTime(UInt32 Value, ParamFormat Format = ParamFormat.Current)
        {
            // Same nibble layout as dates. Bits 0 to 7 hold seconds, 8 to 15 minutes and 16 to 23
            // hours. For example, 0x123456 gives 12, 34 and 56.
            int seconds = (int)((Value & 0xf) + 10 * ((Value >> 4) & 0x0f));
            int minutes = (int)(((Value >> 8) & 0xf) + 10 * ((Value >> 12) & 0x0f));
            int hours = (int)(((Value >> 16) & 0xf) + 10 * ((Value >> 20) & 0x0f));
            DateTime tDate;

            // Out-of-range fields format as midnight rather than failing.
            if ((hours < 0) || (hours > 23) || (minutes < 0) || (minutes > 59) || (seconds < 0) || (seconds > 59))
                tDate = new DateTime(1900, 1, 1, 0, 0, 0);
            else
                tDate = new DateTime(1900, 1, 1, hours, minutes, seconds);
            return tDate.ToString("T", ci[(int)Format]);
        }

        // Vracia hodnotu IP adresy
        public string GetStrIP(UInt32 Value)
        {
            // The most significant byte becomes the first dotted octet, matching the byte order
            // DecodeIP builds.
            int i1 = (int)(Value >> 24) & 0xff;
            int i2 = (int)(Value >> 16) & 0xff;
            int i3 = (int)(Value >> 8) & 0xff;
            int i4 = (int)Value & 0xff;
            return i1.ToString() + "." + i2.ToString() + "." + i3.ToString() + "." + i4.ToString();
        }

        // Vracia hodnotu MAC adresy
        public string GetStrMAC(UInt32 Value)
        {
            // Only four bytes fit in the 32-bit word. They print as uppercase two-digit hex
            // groups, most significant first, separated by colons.
            int i1 = (int)(Value >> 24) & 0xff;
            int i2 = (int)(Value >> 16) & 0xff;
            int i3 = (int)(Value >> 8) & 0xff;
            int i4 = (int)Value & 0xff;
            return i1.ToString("X2") + ":" + i2.ToString("X2") + ":" + i3.ToString("X2") + ":" + i4.ToString("X2");
        }

        // Vracia hodnotu výrobného čísla
        public string GetStrProdNumber(UInt32 Value)
        {
            // The top byte is the year after 2000, bits 8 to 23 are the serial number and the low
            // byte is the type. For example, 0x0C00FF03 prints "2012-0255-003". That is the same
            // text DecodeProdNumber turns back into this word.
            int i1 = (int)((Value >> 24) & 0xff);
            // The serial field has 16 bits, so values above 9999 print with five digits, although
            // DecodeProdNumber rejects them.
            int i2 = (int)((Value >> 8) & 0xffff);
            int i3 = (int)(Value & 0xff);
            return "20" + i1.ToString("D2") + "-" + i2.ToString("D4") + "-" + i3.ToString("D3");
        }

        // Vracia dimenziu aktualnej hodnoty pre danú premennú na danej súprave
        public string GetStrDimension(Int16 Id, Int16 Sada, ParamSource Source = ParamSource.Online)
        {
            // Units apply only to scaled numeric types. Text-formatted, hex and hidden values
            // return an empty string, so GetStrValueFull adds no suffix for them.
            if (!listId.ContainsKey(Id)) return ("");
            else
            {
                Id = GetMaster(Id, Sada, Source);
                switch (listId[Id].Type)
                {
                    case "ROOT":
                    case "WINDOW":
                    case "COMMAND":
                    case "EVENT":
                    case "MEMVALUE":
                    case "COMMANDENUM":
                    case "DATE":
                    case "TIME":
                    case "ENUM":
                    case "BITENUM":
                    case "SHORTCUT":
                    case "SETVALUE_DPAR":
                    case "IPADDRESS":
                    case "MACADDRESS":
                    case "PRODUCTIONNUMBER": return ("");

                    default:
                        String dim = GetDimension(listId[Id]);
                        if (dim == "x") return ("");
                        if (dim == "io3" || dim == "io6" || dim == "U") return ("");
                        if (dim == "*") return ("");
                        if (listId[Id].Type == "CONSTANT" || listId[Id].Type == "SETVALUE" || listId[Id].Type == "CALCULATE" ||
                            listId[Id].Type == "SETVALUE_DMM" || listId[Id].Type == "SETVALUE_DMIN" || listId[Id].Type == "SETVALUE_DMAX" || listId[Id].Type == "INTEGER")
                        {
                            // A dimension text of "¶" is shown as "Ω". Every other unit text
                            // passes through after GetDimension strips its leading marker.
                            if (dim == "¶") return ("Ω");
                            else return (dim);
                        }

                        return ("");
                }
            }
        }

        // Vracia v textovom fromáte aktualnu hodnotu, aj jednotky pre danú premennú na danej súprave
        public string GetStrValueFull(Int16 Id, Int16 Sada, UInt32 Value, ParamSource Source = ParamSource.Online, ParamFormat Format = ParamFormat.Current)
        {
            // Joins the value and its unit with a single space, or returns the value alone when
            // there is no unit.
            string strValue = GetStrValue(Id, Sada, Value, Source, Format);
            string strDim = GetStrDimension(Id, Sada, Source);
            if (strDim == "") return strValue;
            else return strValue + " " + strDim;
        }

        // Vracia v textovom fromáte aktualnu hodnotu, aj jednotky pre danú premennú na danej súprave
        public string GetStrValueFull(Int16 Id, Int16 Sada, ParamSource Source = ParamSource.Online, ParamFormat Format = ParamFormat.Current, bool squareDim = false)
        {
            // With squareDim the unit is attached in brackets without a space, as in "12.5[V]"
            // instead of "12.5 V".
            string strValue = GetStrValue(Id, Sada, Source, Format);
            string strDim = GetStrDimension(Id, Sada, Source);
            if (strDim == "") return strValue;
            else
            if (squareDim) return strValue + "[" + strDim + "]";
            else return strValue + " " + strDim;
        }

        // Vracia minimálnu hodnotu premennej ako číselný zápis na danej súprave
        public UInt32 GetMin(Int16 Id, Int16 Sada, ParamSource Source = ParamSource.Online)
        {
            // Returns the lower bound as a raw word in the same encoding as the stored value. The
            // word can therefore be compared with GetValue or formatted with GetStrValue.
            if (!listId.ContainsKey(Id)) return (0);
            else
            {
                Id = GetMaster(Id, Sada, Source);
                switch (listId[Id].Type)
                {
                    case "ROOT":
                    case "WINDOW":
                    case "COMMAND":
                    case "EVENT":
                    case "MEMVALUE":
                    case "CONSTANT":
                    case "CALCULATE": return (0);
                    case "ENUM":
                    case "BITENUM":
                    case "COMMANDENUM": return (0);
                    case "DATE": return (257);
                    case "TIME": return (0);
                    case "IPADDRESS":
                    case "MACADDRESS":
                    case "PRODUCTIONNUMBER": return (0);

                    default:
                        String dim = GetDimension(listId[Id]);
                        if (dim == "io3" || dim == "io6" || dim == "U" || dim == "*") return 0;
                        // The INTEGER check comes before the "x" check, so hex INTEGERs still take
                        // their bound from the Min text. Only non-INTEGER "x" values use the fixed
                        // 0 below.
                        if (listId[Id].Type == "INTEGER")
                        {
                            Double minD;
                            // The Min text is parsed with the Save culture and scaled to fixed
                            // point, with halves rounded away from zero. The cast through Int64
                            // keeps negative bounds as two's-complement bits. For example, "-1.5"
                            // with Digit 1 gives -15, stored as 0xFFFFFFF1.
                            if (!Double.TryParse(listId[Id].Min, NumberStyles.Number | NumberStyles.AllowExponent, ci[(int)ParamFormat.Save], out minD))
                                return 0;
                            else
                                return ((UInt32)(Int64)Math.Round(minD * Math.Pow(10, listId[Id].Digit), MidpointRounding.AwayFromZero));
                        }
                        if (dim == "x") return (0);
                        // For SETVALUE and SETVALUE_DMAX, Min is a literal number. It is rounded
                        // to Digit decimals and returned as the bits of a float, matching what
                        // DecodeStrValue stores.
                        if (listId[Id].Type == "SETVALUE" || listId[Id].Type == "SETVALUE_DMAX")
                        {
                            Double minD;
                            if (!Double.TryParse(listId[Id].Min, NumberStyles.Number | NumberStyles.AllowExponent, ci[(int)ParamFormat.Save], out minD)) return 0; else
                            {
                                ParamValue vid = new ParamValue(Id, Sada);
                                vid.Value.Flt = (float)(Math.Floor(minD * Math.Pow(10, listId[Id].Digit) + 0.5) / Math.Pow(10, listId[Id].Digit));
                                return (vid.Value.Uint);
                            }
                        }
                        else if (listId[Id].Type == "SETVALUE_DMIN" || listId[Id].Type == "SETVALUE_DMM")
                        {
                            // For SETVALUE_DMIN and SETVALUE_DMM, Min names the Id of another
                            // parameter. GetRangeId follows any shortcut from there, and that
                            // parameter's current value in the same set and source is the bound.
                            Int16 minI;
                            if (!Int16.TryParse(listId[Id].Min, NumberStyles.Number | NumberStyles.AllowExponent, ci[(int)ParamFormat.Save], out minI)) return 0; else
                            {
                                ParamValue vid = new ParamValue(Id, Sada);
                                minI = GetRangeId(minI, Sada, Source);
                                vid.Value.Uint = GetValue(minI, Sada, Source);
                                return (vid.Value.Uint);
                            }
                        }
                        else
                            return (0);
                }
            }
        }

        // Vracia maximálnu hodnotu premennej ako číselný zápis na danej súprave
        public UInt32 GetMax(Int16 Id, Int16 Sada, ParamSource Source = ParamSource.Online)
        {
            // Mirrors GetMin. SETVALUE_DMAX and SETVALUE_DMM take the upper bound from another
            // parameter's value, while SETVALUE and SETVALUE_DMIN parse it from the Max text.
            if (!listId.ContainsKey(Id)) return (0);
            else
            {
                Id = GetMaster(Id, Sada, Source);
                switch (listId[Id].Type)
                {
                    case "ROOT":
                    case "WINDOW":
                    case "COMMAND":
                    case "EVENT":
                    case "MEMVALUE":
                    case "CONSTANT":
                    case "CALCULATE": return (0);
                    case "ENUM":
                    case "BITENUM":
                    // Enum-like types allow indices from 0 to Options.Count-1. With no options,
                    // the unsigned subtraction wraps to 0xFFFFFFFF.
                    case "COMMANDENUM": return ((UInt32)listId[Id].Options.Count - 1);
                    case "DATE": return (26808881);
                    case "TIME": return (2316633);
                    case "IPADDRESS":
                    case "MACADDRESS":
                    case "PRODUCTIONNUMBER": return (0xFFFFFFFF);

                    default:
                        String dim = GetDimension(listId[Id]);
                        // Bit-like, unsigned and hidden dimensions accept the full 32-bit range.
                        if (dim == "io3" || dim == "io6" || dim == "U" || dim == "*") return 0xFFFFFFFF;
                        if (listId[Id].Type == "INTEGER")
                        {
                            Double maxD;
                            if (!Double.TryParse(listId[Id].Max, NumberStyles.Number | NumberStyles.AllowExponent, ci[(int)ParamFormat.Save], out maxD))
                                return 0;
                            else
                                return ((UInt32)(Int64)Math.Round(maxD * Math.Pow(10, listId[Id].Digit), MidpointRounding.AwayFromZero));
                        }
                        if (dim == "x") return (0xFFFFFFFF);
                        // Here the roles are swapped compared with GetMin. SETVALUE_DMIN has a
                        // dynamic lower bound and a literal upper bound.
                        if (listId[Id].Type == "SETVALUE" || listId[Id].Type == "SETVALUE_DMIN")
                        {
                            Double maxD;
                            if (!Double.TryParse(listId[Id].Max, NumberStyles.Number | NumberStyles.AllowExponent, ci[(int)ParamFormat.Save], out maxD)) return 0; else
                            {
                                ParamValue vid = new ParamValue(Id, Sada);
                                vid.Value.Flt = (float)(Math.Floor(maxD * Math.Pow(10, listId[Id].Digit) + 0.5) / Math.Pow(10, listId[Id].Digit));
                                return (vid.Value.Uint);
                            }
                        }
                        else if (listId[Id].Type == "SETVALUE_DMAX" || listId[Id].Type == "SETVALUE_DMM")
                        {
                            // The Max text must parse as an Int16 Id, otherwise the bound is 0.
                            Int16 maxI;
                            if (!Int16.TryParse(listId[Id].Max, NumberStyles.Number | NumberStyles.AllowExponent, ci[(int)ParamFormat.Save], out maxI)) return 0; else
                            {
                                ParamValue vid = new ParamValue(Id, Sada);
                                maxI = GetRangeId(maxI, Sada, Source);
                                vid.Value.Uint = GetValue(maxI, Sada, Source);
                                return (vid.Value.Uint);
                            }
                        }
                        else
                            return (0);
                }
            }
        }

        // Vracia minimálnu hodnotu premennej ako textový zápis na danej súprave
        public string GetStrMin(Int16 Id, Int16 Sada, ParamSource Source = ParamSource.Online, ParamFormat Format = ParamFormat.Current)
        {
            // The bound is formatted by the same Id and set as the value itself, so units,
            // decimals and enum texts match the current value's display.
            return (GetStrValue(Id, Sada, GetMin(Id, Sada, Source), Source, Format));
        }

        // Vracia maximálnu hodnotu premennej ako textový zápis na danej súprave
        public string GetStrMax(Int16 Id, Int16 Sada, ParamSource Source = ParamSource.Online, ParamFormat Format = ParamFormat.Current)
        {
            return (GetStrValue(Id, Sada, GetMax(Id, Sada, Source), Source, Format));
        }

        // Vracia minimálnu hodnotu premennej ako textový zápis + dimenziu na danej súprave
        public string GetStrMinFull(Int16 Id, Int16 Sada, ParamSource Source = ParamSource.Online, ParamFormat Format = ParamFormat.Current)
        {
            return (GetStrValueFull(Id, Sada, GetMin(Id, Sada, Source), Source, Format));
        }

        // Vracia maximálnu hodnotu premennej ako textový zápis + dimenziu na danej súprave
        public string GetStrMaxFull(Int16 Id, Int16 Sada, ParamSource Source = ParamSource.Online, ParamFormat Format = ParamFormat.Current)
        {
            return (GetStrValueFull(Id, Sada, GetMax(Id, Sada, Source), Source, Format));
        }

        // Zisťuje či sú skutočné hodnoty premenných  pre sady rovnaké
        public bool isSetDifferent(Int16 Id, ParamSource Source = ParamSource.Online)
        {
            // Parameters with the One attribute cannot differ, because SetValue writes every set
            // together.
            if (!listId.ContainsKey(Id)) return (false);
            else
            {
                if (listId[Id].Attrib.One) return (false);
                else
                {
                    // Sets whose shortcut points to a different target count as different even
                    // when their texts match.
                    Int16 master = GetMaster(Id, 0, Source);
                    for (Int16 i = 1; i < maxSada; i++)
                        if (master != GetMaster(Id, i, Source))
                            return true;

                    // The comparison uses formatted text, so values that differ only below the
                    // displayed decimals count as equal. For example, with Digit 1, the values
                    // 1.04 and 1.01 both print "1.0".
                    String txt = GetStrValue(Id, 0, Source);
                    for (Int16 i = 1; i < maxSada; i++)
                        if (txt != GetStrValue(Id, i, Source))
                            return (true);

                    return (false);
                }
            }
        }

        // Zisťuje či skutočné hodnoty premenných a predvolené hodnoty premenných sú rozhdné
        public bool isDefaultDifferent(Int16 Id)
        {
            if (!listId.ContainsKey(Id)) return (false);
            else
            {
                // Parameters with the Zov attribute are never reported as changed from default.
                if (listId[Id].Attrib.Zov) return (false);
                else
                {
                    // The default for set 0 is compared with the online value of each set.
                    // Parameters with the One attribute need only set 0.
                    Int16 count = (listId[Id].Attrib.One) ? (Int16)1 : maxSada;
                    Int16 master = GetMaster(Id, 0, ParamSource.Default);
                    for (Int16 i = 0; i < count; i++)
                        if (master != GetMaster(Id, i, ParamSource.Online))
                            return true;

                    String txt = GetStrValue(Id, 0, ParamSource.Default);
                    for (Int16 i = 0; i < count; i++)
                        if (txt != GetStrValue(Id, i, ParamSource.Online))
                            return (true);

                    return (false);
                }                
            }
        }                

        // Vracia format podla poziadavky
        public static CultureInfo GetCulture(ParamFormat Format = ParamFormat.Current)
        {
            return ci[(int)Format];
        }

        // Vracia ShortDatePattern podla formatu
        public static string GetShortDatePattern(ParamFormat Format = ParamFormat.Current)
        {
            // Returns the pattern with each "/" replaced by the real date separator. For culture
            // 1, "yyyy/MM/dd" becomes "yyyy-MM-dd".
            DateTimeFormatInfo formatInfo = (DateTimeFormatInfo)ci[(int)Format].GetFormat(typeof(DateTimeFormatInfo));
            return formatInfo.ShortDatePattern.Replace("/", formatInfo.DateSeparator);
        }

        // Vracia LongTimePattern podla formatu
        public static string GetLongTimePattern(ParamFormat Format = ParamFormat.Current)
        {
            // Same substitution for the long time pattern, using TimeSeparator.
            DateTimeFormatInfo formatInfo = (DateTimeFormatInfo)ci[(int)Format].GetFormat(typeof(DateTimeFormatInfo));
            return formatInfo.LongTimePattern.Replace("/", formatInfo.TimeSeparator);
        }

        // Decoduje realne cislo pre vsetky formaty
        public static bool DecodeReal(String sReal, out Double real)
        {
            // The cultures are tried in a fixed order: Save, then Current, then Other. The first
            // one that parses wins, so text valid in several cultures takes the Save reading.
            // NumberStyles.Number does not allow exponents here.
            if (!Double.TryParse(sReal, NumberStyles.Number, ci[(int)ParamFormat.Save], out real))                 // Format Save
                if (!Double.TryParse(sReal, NumberStyles.Number, ci[(int)ParamFormat.Current], out real))             // Current
                    if (!Double.TryParse(sReal, NumberStyles.Number, ci[(int)ParamFormat.Other], out real))
                        return (false);

            return (true);
        }

        // Decoduje textovu hodotu datumu
        public static bool DecodeDate(String sDate, ref UInt32 Value, ParamFormat Format = ParamFormat.Current)
        {
            DateTime tDate;

            // The exact short and long patterns of the chosen culture are tried first, then a
            // general parse with the thread's current culture.
            if (!DateTime.TryParseExact(sDate, "d", ci[(int)Format], DateTimeStyles.None, out tDate))
            if (!DateTime.TryParseExact(sDate, "D", ci[(int)Format], DateTimeStyles.None, out tDate))
            if (!DateTime.TryParse(sDate, out tDate))
                return (false);

            // Packs day, month and two year digits as decimal nibbles, the inverse of GetStrDate.
            Value = (UInt32)(tDate.Day % 10);
            Value |= (UInt32)((tDate.Day / 10) << 4);
            Value |= (UInt32)((tDate.Month % 10) << 8);
            Value |= (UInt32)((tDate.Month / 10) << 12);
            Value |= (UInt32)((tDate.Year % 10) << 16);
            Value |= (UInt32)(((tDate.Year % 100 / 10)) << 20);
            // Only a 0 or 1 century flag is stored, so a year outside 1900 to 2099 reads back in
            // one of those two centuries.
            Value |= (UInt32)(((tDate.Year < 2000) ? 0 : 1) << 24);
            return (true);
        }

        // Decoduje textovu hodotu casu
        public static bool DecodeTime(String sTime, ref UInt32 Value, ParamFormat Format = ParamFormat.Current)
        {
            DateTime tDate;

            // Same fallback order as DecodeDate, using the short and long time patterns.
            if (!DateTime.TryParseExact(sTime, "t", ci[(int)Format], DateTimeStyles.None, out tDate))
            if (!DateTime.TryParseExact(sTime, "T", ci[(int)Format], DateTimeStyles.None, out tDate))
            if (!DateTime.TryParse(sTime, out tDate))
                return (false);

            // Packs seconds, minutes and hours as decimal nibbles, the inverse of GetStrTime.
            Value = (UInt32)(tDate.Second % 10);
            Value |= (UInt32)((tDate.Second / 10) << 4);
            Value |= (UInt32)((tDate.Minute % 10) << 8);
            Value |= (UInt32)((tDate.Minute / 10) << 12);
            Value |= (UInt32)((tDate.Hour % 10) << 16);
            Value |= (UInt32)((tDate.Hour / 10) << 20);
            return (true);
        }

        // Decoduje textovu hodotu IP adresy
        public static bool DecodeIP(String sIP, ref UInt32 Value)
        {
            // Only IPv4 text is accepted. IPv6 or anything that does not yield exactly four bytes
            // returns false.
            IPAddress Ip;
            if (!IPAddress.TryParse(sIP, out Ip))
                return false;
            if (Ip.AddressFamily != AddressFamily.InterNetwork)
                return false;
            byte[] bytes = Ip.GetAddressBytes();
            if (bytes.Length != 4)
                return false;
            // The first octet goes into the top byte, matching GetStrIP.
            Value = (UInt32)(0x01000000 * bytes[0]) + (UInt32)(0x00010000 * bytes[1]) + (UInt32)(0x00000100 * bytes[2]) + (UInt32)(bytes[3]);
            return (true);
        }

        // Decoduje textovu hodotu MAC adresy
        public static bool DecodeMAC(String sMAC, ref UInt32 Value)
        {
            // Value is cleared before validation, so a failed decode leaves 0 in the caller's
            // variable.
            Value = 0;
            string[] macs = sMAC.Trim().Split(':');
            // Exactly four groups are required, separated either all by ':' or all by '-'.
            if (macs.Length != 4) 
            {
                macs = sMAC.Trim().Split('-');
                if (macs.Length != 4) return false;
            }
            for (UInt16 i = 0; i < macs.Length; i++)
            {
                byte oneByte;
                // Each group must be a hex number that fits in a byte. The groups are shifted in
                // one by one, so the first group ends up in the top byte.
                if (!Byte.TryParse(macs[i], System.Globalization.NumberStyles.AllowHexSpecifier, ci[(int)ParamFormat.Save], out oneByte))
                    return false;
                Value = Value << 8;
                Value = Value | oneByte;
            }
            return (true);
        }

        // Decoduje textovu hodotu výrobného čísla SS-RRRR-CCC
        public static bool DecodeProdNumber(String sNumber, ref UInt32 Value)
        {
            // Expects "YYYY-NNNN-TTT". Value is cleared first, so any failure leaves 0.
            Value = 0;
            string[] macs = sNumber.Trim().Split('-');
            if (macs.Length != 3)
                return false;
            UInt16 years;
            if (!UInt16.TryParse(macs[0], out years))
                return false;
            UInt16 numbers;
            if (!UInt16.TryParse(macs[1], out numbers))
                return false;
            Byte types;
            if (!Byte.TryParse(macs[2], out types))
                return false;
            // The year must lie between 2000 and 2099 so that the offset fits the top byte. The
            // serial is capped at four digits, and the type must fit a byte.
            if ((years < 2000) || (years >= 2100))
                return false;
            if (numbers > 9999)
                return false;
            // For example, "2012-0255-003" packs to 0x0C00FF03, the word GetStrProdNumber formats
            // back to the same text.
            Value = (UInt32)((years - 2000) * 0x01000000) + (UInt32)numbers * 0x00000100 + types;
            return (true);
        }

        // Decoduje textovu hodotu enumu
        public bool DecodeEnum(Int16 Id, String sEnum, ref UInt32 Value)
        {
            // Matches the text against every entry of each option's normalized upper-case
            // dictionary, so any of those entries is accepted. The caller must normalize its input
            // the same way. The first matching option index is returned.
            if (!listId.ContainsKey(Id)) return (false);
            else
            {
                for (int i = 0; i < listId[Id].OptionsNormalizeUpper.Count; i++)
                {
                    foreach (KeyValuePair<string, string> item in listId[Id].OptionsNormalizeUpper[i])
                    {
                        if (sEnum == item.Value)
                        {
                            Value = (UInt32)i;
                            return true;
                        }
                    }
                }
                return (false);
            }
        }

        // Decoduje textovu hodotu premennej
        public bool DecodeStrValue(Int16 Id, Int16 Sada, String ValStr, ref UInt32 Value, ParamSource Source = ParamSource.Online, ParamFormat Format = ParamFormat.Current)
        {
            if (!listId.ContainsKey(Id)) return (false);
            else
            {
                // All text branches below compare upper-case input with national characters
                // replaced, which matches the form stored in OptionsNormalizeUpper.
                ValStr = Tools.ToolFuncs.ReplaceNational(ValStr.Trim()).ToUpper();
                Id = GetMaster(Id, Sada, Source);
                switch (listId[Id].Type)
                {
                    case "ROOT":
                    case "WINDOW":
                    case "COMMAND":
                    case "EVENT":
                    case "MEMVALUE":
                    case "COMMANDENUM":
                    case "SETVALUE_DPAR":
                    case "CALCULATE":
                        {
                            Value = 0;   // Neopisujem - vzdy uspech
                            return (true);
                        }
                    case "SHORTCUT":
                        {
                            // Accepts "[12] Name" (the number inside the brackets is used), a bare
                            // number, "-" or an empty string. Unbalanced or misordered brackets
                            // fail.
                            int iStart = ValStr.IndexOf("[");
                            int iStop = ValStr.IndexOf("]");
                            if (iStart >= 0 && iStop >= 0 && iStart < iStop)
                            {
                                ValStr = ValStr.Substring(iStart + 1, iStop - iStart - 1);
                            }
                            else if (iStart > 0 || iStop > 0)
                            {
                                return (false);
                            }
                            ValStr = ValStr.Trim();
                            // 65535 is the "not set" marker. It casts to Id -1, which GetStrValue
                            // prints as "-".
                            if (ValStr == "-" || ValStr == "")
                            {
                                Value = 65535;
                                return (true);
                            }
                            else if (UInt32.TryParse(ValStr, out Value))
                            {
                                // A number that is not a known Id is accepted but stored as the
                                // "not set" marker.
                                if (!listId.ContainsKey((short)Value))
                                    Value = 65535;
                                return true;
                            }
                            else
                                return (false);
                        }
                    case "ENUM":
                        {
                            // Option text is tried first. After that, a numeric index, decimal or
                            // hex with an X, is accepted when it is below the option count.
                            Value = 0;
                            if (DecodeEnum(Id, ValStr, ref Value))
                                return true;
                            UInt32 valUI;
                            if (TryParseUint(ValStr, Format, out valUI))
                            {
                                if (valUI < listId[Id].Options.Count)
                                {
                                    Value = valUI;
                                    return (true);
                                }
                            }
                            return (false);
                        }
                    case "BITENUM":
                        {
                            Value = 0;
                            // Each '|' part is matched against the option texts, and each match
                            // sets its option's bit. For example, "A | C" with options A, B and C
                            // gives 5.
                            string[] stringParts = ValStr.Split('|');
                            int cntOk = 0;
                            int cntParts = 0;
                            foreach (string part in stringParts)
                            {
                                string tmp = part.Trim();
                                if (tmp != "")
                                    cntParts++;
                                for (int i = 0; i < listId[Id].OptionsNormalizeUpper.Count; i++)
                                {
                                    foreach (KeyValuePair<string, string> item in listId[Id].OptionsNormalizeUpper[i])
                                    {
                                        if (tmp == item.Value)
                                        {
                                            Value = Value | (uint)(1 << i);
                                            // Setting i past the end and breaking leaves both
                                            // loops, so each part sets at most one bit, the first
                                            // option that matches.
                                            i = listId[Id].Options.Count;
                                            cntOk++;
                                            break;
                                        }
                                    }
                                }
                            }
                            // Succeeds when every non-empty part matched. An empty string decodes
                            // to 0.
                            if (cntParts == cntOk || ValStr == "")
                                return (true);
                            // A single unmatched part may instead be a numeric bit mask, which
                            // must be below 2^optioncount.
                            if (stringParts.Length == 1)
                            {
                                UInt32 valUI;
                                if (TryParseUint(ValStr, Format, out valUI))
                                {
                                    if (valUI < (1L << listId[Id].Options.Count))
                                    {
                                        Value = valUI;
                                        return (true);
                                    }
                                }
                            }
                            return (false);
                        }

                    case "DATE":
                        {
                            return (DecodeDate(ValStr, ref Value, Format));
                        }

                    case "TIME":
                        {
                            return (DecodeTime(ValStr, ref Value, Format));
                        }

                    case "IPADDRESS":
                        {
                            return (DecodeIP(ValStr, ref Value));
                        }

                    case "MACADDRESS":
                        {
                            return (DecodeMAC(ValStr, ref Value));
                        }

                    case "PRODUCTIONNUMBER":
                        {
                            return (DecodeProdNumber(ValStr, ref Value));
                        }

                    default:
                        {
                            int iStart = ValStr.IndexOf("[");    // odstranenie jednotky v zatvorkach
                            // A bracketed unit text is kept. When it is "[HEX]" (the input is
                            // already upper-case), the number is parsed as hex even without an X.
                            String dimHEX = "";
                            if (iStart >= 0)
                            {
                                dimHEX = ValStr.Substring(iStart).ToUpper();
                                ValStr = ValStr.Substring(0, iStart);
                            }
                            if (iStart < 0)
                            {
                                iStart = ValStr.IndexOf(" ");      // odstranenie jednotky za retazcove cislo medzerou
                                if (iStart > 0)
                                {
                                    dimHEX = ValStr.Substring(iStart).ToUpper();
                                    ValStr = ValStr.Substring(0, iStart);
                                }
                            }
                            String dim = GetDimension(listId[Id]);
                            // Hidden-value parameters pack up to four characters. Each '*' becomes
                            // '0' and the text is padded with '0'. The first character goes in the
                            // lowest byte, so "AB" gives 'A', 'B', '0', '0', which is 0x30304241.
                            if (dim == "*")
                            {
                                String x = ValStr.Replace('*', '0').ToUpper() + "0000";
                                // Only digits and upper-case letters are allowed among the four
                                // packed characters.
                                for (int i = 0; i < 4; i++)
                                    if ((x[i] < '0' || x[i] > '9') && (x[i] < 'A' || x[i] > 'Z'))
                                        return (false);
                                Value = 0;
                                for (int i = 0; i < 4; i++)
                                    Value |= (UInt32)(x[i] << (8 * i));
                                return (true);
                            }
                            // Bit-like and unsigned dimensions take an unsigned integer, either
                            // decimal or hex when an X is present or the unit is "[HEX]".
                            if (dim == "x" || dim == "io3" || dim == "io6" || dim == "U")
                            {
                                UInt32 temp;
                                if (!TryParseUint(ValStr, Format, out temp, (dimHEX == "[HEX]")))
                                    return false;
                                Value = temp;
                                return (true);
                            }
                            if (listId[Id].Type == "INTEGER")
                            {
                                Double tmpReal;
                                ParamValue vid = new ParamValue(Id, Sada);
                                if (!Double.TryParse(ValStr, NumberStyles.Number | NumberStyles.AllowExponent, ci[(int)Format], out tmpReal))
                                    return (false);
                                else
                                {
                                    // The number is scaled to fixed point and rounded half away
                                    // from zero by adding or subtracting 0.5 before truncating.
                                    // For example, "-1.25" with Digit 1 gives -12.5 - 0.5 = -13.
                                    if (tmpReal >= 0)
                                        vid.Value.Int = (int)(tmpReal * Math.Pow(10, listId[Id].Digit) + 0.5);  // zaokruhlit
                                    else
                                        vid.Value.Int = (int)(tmpReal * Math.Pow(10, listId[Id].Digit) - 0.5);  // zaokruhlit
                                    Value = vid.Value.Uint;
                                    return (true);
                                }
                            }
                            if (listId[Id].Type == "CONSTANT" || listId[Id].Type == "SETVALUE" || listId[Id].Type == "SETVALUE_DMIN" || listId[Id].Type == "SETVALUE_DMAX" || listId[Id].Type == "SETVALUE_DMM")
                            {
                                Double tmpReal;
                                ParamValue vid = new ParamValue(Id, Sada);
                                if (!Double.TryParse(ValStr, NumberStyles.Number | NumberStyles.AllowExponent, ci[(int)Format], out tmpReal))
                                    return (false);
                                else
                                {
                                    // The number is rounded half up to Digit decimals and stored
                                    // as float bits. For example, "3.14159" with Digit 2 gives
                                    // Floor(314.659)/100 = 3.14.
                                    vid.Value.Flt = (float)(Math.Floor(tmpReal * Math.Pow(10, listId[Id].Digit) + 0.5) / Math.Pow(10, listId[Id].Digit));
                                    Value = vid.Value.Uint;
                                    return (true);
                                }
                            }
                            else
                                return (false);
                        }
                }
            }
        }

        /// <summary>
        /// Parses hex when the text contains an X or useHex is set, otherwise decimal with the
        /// given culture.
        /// </summary>
        public bool TryParseUint(string ValStr, ParamFormat Format, out uint result, bool useHex = false)
        {
            string valueUpper = ValStr.ToUpper();
            int index = valueUpper.IndexOf("X");
            // Everything after the first X is read as hex, so "0x1F" gives 31. When there is no X
            // but useHex is set, IndexOf returns -1, and Substring(0) keeps the whole text, so
            // "1F" also gives 31.
            if (!(index < 0 && !useHex))
            {
                valueUpper = valueUpper.Substring(index + 1);
                if (!UInt32.TryParse(valueUpper, NumberStyles.HexNumber, ci[(int)Format], out result))
                    return false;
            }
            else
            {
                if (!UInt32.TryParse(valueUpper, NumberStyles.Number, ci[(int)Format], out result))
                    return false;
            }
            return true;
        }

        // Vracia id maseter premennej, za podmienky, ID je SHORTCUT alebo predodozujuci parameter
        public Int16 GetMaster(Int16 Id, Int16 Sada, ParamSource Source = ParamSource.Online)
        {
            // Follows the indirection chain for at most 20 steps, which bounds cycles. A broken
            // chain (unknown Id) or running out of steps returns the original Id.
            Int16 BackID = Id;
            for (int N = 0; N < 20; N++)
            {
                if (!listId.ContainsKey(BackID)) return (Id);
                else
                {
                    String TypPar = listId[BackID].Type;
                    // A SETVALUE_DPAR parameter names its master in the Min text. A Min that does
                    // not parse gives -1, and the next step then returns the original Id.
                    if (TypPar == "SETVALUE_DPAR")
                    {
                        Double minD;
                        if (Double.TryParse(listId[BackID].Min, NumberStyles.Number, ci[(int)ParamFormat.Save], out minD))
                            BackID = (Int16)minD;
                        else
                            BackID = -1;
                    }
                    else
                    {
                        // A shortcut is followed only when it is reached through a DPAR step (N
                        // above 0). A shortcut passed in directly resolves to itself. For example,
                        // Id 50 (DPAR with Min "40"), then 40 (a shortcut holding 12), then 12
                        // (SETVALUE) returns 12.
                        if (TypPar == "SHORTCUT" && N != 0) BackID = (Int16)listId[BackID].Value[(int)Source, Sada];
                        else return (BackID);
                    }
                }
            }
            return (Id);
        }

        // Vracia id pre zistenie rozsahu premennej, za podmienky, ID je SHORTCUT
        public Int16 GetRangeId(Int16 Id, Int16 Sada, ParamSource Source = ParamSource.Online)
        {
            // Unlike GetMaster, this follows shortcuts from the first step and ignores DPAR links.
            // It resolves the Ids named by the Min and Max texts of SETVALUE_DMIN, SETVALUE_DMAX
            // and SETVALUE_DMM.
            Int16 BackID = Id;
            for (int N = 0; N < 20; N++)
            {
                if (!listId.ContainsKey(BackID)) return (Id);
                else
                {
                    String TypPar = listId[BackID].Type;
                    if (TypPar == "SHORTCUT") BackID = (Int16)listId[BackID].Value[(int)Source, Sada];
                    else return (BackID);
                }
            }
            return (Id);
        }

        // Vracia flag zobrazenia premennej v editore UI, false nezobrazuj
        public bool IsShow(Int16 Id)
        {
            if (!listId.ContainsKey(Id))
                return (false);
            else
                return (listId[Id].Attrib.Show);
        }

        // Vracia flag zakazu zapisu ZOV
        public bool IsZov(Int16 Id)
        {
            // For the restricting flags (Zov, One, Const, Stop, Func), an unknown Id answers true,
            // while IsShow answers false for it.
            if (!listId.ContainsKey(Id))
                return (true);
            else
                return (listId[Id].Attrib.Zov);
        }

        // Vryaca flag, ze touto premennou nemozes nastavovat vsetky premeny v sade, len pre danu
        public bool IsOneSet(Int16 Id)
        {
            if (!listId.ContainsKey(Id))
                return (true);
            else
                return (listId[Id].Attrib.One);
        }
        // Vracia flag, ze premenna nemoze menit svoju hodnotu
        public bool IsConst(Int16 Id)
        {
            if (!listId.ContainsKey(Id))
                return (true);
            else
                return (listId[Id].Attrib.Const);
        }

        // Vryaca flag, ze premenna moze byt zmenena len v stopnutom stave
        public bool IsStop(Int16 Id)
        {
            if (!listId.ContainsKey(Id))
                return (true);
            else
                return (listId[Id].Attrib.OnlyStop);
        }

        /// <summary>
        /// Tells whether writing this parameter triggers a change callback registered by addFunc.
        /// </summary>
        public bool IsFunc(Int16 Id)
        {
            if (!listId.ContainsKey(Id))
                return (true);
            else
                return (listFunc.ContainsKey(Id));
        }
        // Vryaca ID nasledovnej premennej
        public Int16 GetNext(Int16 Id)
        {
            // Links come from the tree repaired by checkTree, and -1 means there is no sibling or
            // child.
            if (!listId.ContainsKey(Id))
                return (-1);
            else
                return (listId[Id].Next);
        }

        // Vryaca ID prvej podriadenej premennej
        public Int16 GetChild(Int16 Id)
        {
            if (!listId.ContainsKey(Id))
                return (-1);
            else
                return (listId[Id].Child);
        }

        // Vracia uroven pristupu k premennej
        public UInt16 GetAccess(Int16 Id)
        {
            // The level is a 2-bit value from 0 to 3, raised by setAttrib to the highest level
            // found among the parameter's ancestors.
            if (!listId.ContainsKey(Id))
                return (0);
            else
                return (listId[Id].Attrib.Access);
        }

        // Vracia typ premennej
        public String GetType(Int16 Id)
        {
            if (!listId.ContainsKey(Id))
                return ("");
            else
                return (listId[Id].Type);
        }

        // Vracia pocet desatinných miest premennej
        public Int16 GetDigit(Int16 Id, Int16 Sada, ParamSource Source = ParamSource.Online)
        {
            if (!listId.ContainsKey(Id)) return (0);
            else
            {
                // Decimals come from the master, so a DPAR parameter uses its target's precision.
                Id = GetMaster(Id, Sada, Source);
                return (listId[Id].Digit);
            }
        }

        // Vracia pokial existuje dPar, inak naz.param
        public Int16 GetDpar(Int16 Id)
        {
            // Takes a single DPAR step without following shortcuts. The Min text is cast with
            // truncation, so "40" gives 40 and "40.7" also gives 40.
            if (!listId.ContainsKey(Id)) return (Id);
            else
            {
                String storageType = listId[Id].Type;
                if (storageType == "SETVALUE_DPAR")
                {
                    Double resD;
                    if (Double.TryParse(listId[Id].Min, NumberStyles.Number, ci[(int)ParamFormat.Save], out resD))
                        return ((Int16)resD);
                    else return (Id);
                }
                else
                {
                    return (Id);
                }
            }
        }

        // Vracia id pre Min premennej na
        public Int16 GetMinId(Int16 Id, Int16 Sada, ParamSource Source = ParamSource.Online)
        {
            // Returns the Id that supplies a dynamic lower bound. For other types it returns the
            // master itself, and for an unknown Id or an unparsable Min it returns 0.
            if (!listId.ContainsKey(Id)) return (0);
            else
            {
                Id = GetMaster(Id, Sada, Source);
                String storageType = listId[Id].Type;
                if (storageType == "SETVALUE_DMM" || storageType == "SETVALUE_DMIN")
                {
                    Int16 minI;
                    if (!Int16.TryParse(listId[Id].Min, NumberStyles.Number | NumberStyles.AllowExponent, ci[(int)ParamFormat.Save], out minI))
                        return (0);
                    else
                        return GetRangeId(minI, Sada, Source);
                }
                else
                {
                    return (Id);
                }
            }
        }

        // Vracia id pre Max premennej na
        public Int16 GetMaxId(Int16 Id, Int16 Sada, ParamSource Source = ParamSource.Online)
        {
            // Returns the Id that supplies a dynamic upper bound, following the same rules as
            // GetMinId.
            if (!listId.ContainsKey(Id)) return (0);
            else
            {
                Id = GetMaster(Id, Sada, Source);
                String storageType = listId[Id].Type;
                if (storageType == "SETVALUE_DMM" || storageType == "SETVALUE_DMAX")
                {
                    Int16 maxI;
                    if (!Int16.TryParse(listId[Id].Max, NumberStyles.Number | NumberStyles.AllowExponent, ci[(int)ParamFormat.Save], out maxI))
                        return (0);
                    else
                        return GetRangeId(maxI, Sada, Source);
                }
                else
                {
                    return (Id);
                }
            }
        }

        /// <summary>
        /// After loading this is one more than the highest accepted Id. For example, Ids up to 120
        /// give 121. If no parameter was accepted, it ends at 0.
        /// </summary>
        public Int16 CountId = -1;             // Počet položiek v kolekcii reálnych premenných
        /// <summary>
        /// Signature of the callbacks in listFunc. They receive the Id, set, value and source of
        /// the write that triggered them.
        /// </summary>
        private delegate void delegateChangeFunc(Int16 Id, Int16 Sada, UInt32 Value, ParamSource Source);

        /// <summary>
        /// Loads the collection once per device definition and caches it on def.Params. Later calls
        /// return the cached instance.
        /// </summary>
        public static ParamsColection CreateParam(DeviceDef def)
        {
            if (def.Params == null)
            {
                XmlFiles xml = new XmlFiles();
                String s = xml.GetXmlFile(def);
                
                xml.Close();
                // When no definition file is found, an error box shows the file name and the
                // method returns null. Callers therefore have to handle a null result.
                if (s == null)
                {
                    def.Params = null;
                    MessageBox.Show(ALVOTOR.Tools.ToolFuncs.GetText("NoDefFile") + xml.fileName, ALVOTOR.Tools.ToolFuncs.GetText("Open"), MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    def.Params = new ParamsColection(s, def);
                    // SetStateId runs only after def.Params has been assigned.
                    def.SetStateId();
                }
            }
            return (def.Params);
        }

        /// <summary>
        /// The loading steps below depend on each other's results, so their order must be kept.
        /// </summary>
        public ParamsColection(String @file, DeviceDef def)
        {
            maxSada = def.maxSada;
            listId = new SortedDictionary<short, ParamDef>();
            listDef = new SortedDictionary<string, ParamDef>();
            dimensions = new List<ParamDim>();
            attribDef = new List<string>();
            System.Xml.XmlDocument xmlDocument = new System.Xml.XmlDocument();
            xmlDocument.Load(@file);
            readParams(xmlDocument.GetElementsByTagName("parameter"), def);
            // checkTree needs the full listId and sets the Root links that setAttrib later climbs.
            checkTree();
            readDimensions(xmlDocument.GetElementsByTagName("dimension"));
            readAttributes(xmlDocument.GetElementsByTagName("bit"));
            // checkTyps reads the dimension table, so readDimensions must run first. setAttrib
            // needs the Root links and the bit names.
            checkTyps();
            setAttrib();
            addFunc(def);
            setShortcutDefault();                   // Najskor default shortcuty,lebo tie vedia odkazovat na naz.param
            // Parameters that have callbacks get their defaults first, because those callbacks
            // rewrite shortcut targets. The remaining defaults are decoded afterwards, since
            // DecodeStrValue picks its branch through GetMaster, which can read shortcut values.
            setParamDefault(true);
            setParamDefault(false);
        }

        /// <summary>
        /// A node is skipped when it has a negative Id, an Id already taken, a missing define or a
        /// define already taken. The first occurrence wins.
        /// </summary>
        private void readParams(System.Xml.XmlNodeList xmlNodes, DeviceDef def)
        {
            foreach (System.Xml.XmlNode item in xmlNodes)
            {
                ParamDef tmp = new ParamDef(item, def);
                if (tmp.Id < 0 || listId.ContainsKey(tmp.Id))
                    continue;
                if (tmp.Define == null || listDef.ContainsKey(tmp.Define))
                    continue;
                listId.Add(tmp.Id, tmp);
                listDef.Add(tmp.Define, tmp);
                if (tmp.Id > CountId)
                    CountId = tmp.Id;
            }
            CountId++;
        }

        /// <summary>
        /// Repairs the sibling and child links so that every parameter appears exactly once in a
        /// tree rooted at Id 0. If there is no Id 0, it returns false and changes nothing.
        /// </summary>
        private bool checkTree()
        {
            if (!listId.ContainsKey(0))
                return (false);
            ParamDef tmp;

            // A working copy tracks the nodes not yet reached. Removing each node when it is
            // pushed means that a second link to it, whether a cycle or a shared child, is found
            // missing and cut to -1.
            SortedDictionary<short, ParamDef> stackTree = new SortedDictionary<short, ParamDef>(listId);
            Stack<ParamDef> stack = new Stack<ParamDef>();
            stack.Push(stackTree[0]);
            stackTree.Remove(0);

            while (stack.Count > 0)
            {
                tmp = stack.Pop();

                if (tmp.Next != -1)
                {
                    if (stackTree.ContainsKey(tmp.Next))
                    {
                        stack.Push(stackTree[tmp.Next]);
                        stackTree.Remove(tmp.Next);
                    }
                    else
                        tmp.Next = -1;
                }
                if (tmp.Child != -1)
                {
                    if (stackTree.ContainsKey(tmp.Child))
                    {
                        stack.Push(stackTree[tmp.Child]);
                        stackTree.Remove(tmp.Child);
                    }
                    else
                        tmp.Child = -1;
                }
            }
            // Walks to the last sibling of the root so that unreachable nodes can be attached
            // after it.
            tmp = listId[0];
            while (tmp.Next != -1)
            {
                tmp = listId[tmp.Next];
            }
            // Parameters left unreachable are appended to the end of the root's sibling chain in
            // ascending Id order. Their own links are cleared, so they become top-level leaves.
            foreach (KeyValuePair<Int16, ParamDef> item in stackTree)
            {
                tmp.Next = item.Value.Id;
                item.Value.Child = -1;
                item.Value.Next = -1;
                tmp = item.Value;
            }

            stack.Clear();
            // Assigns Root depth-first. A child gets its parent's Id, a sibling inherits the Root
            // of the node before it, and top-level nodes keep -1.
            tmp = listId[0];
            tmp.Root = -1;
            while (tmp != null)
            {
                if (tmp.Next != -1)
                {
                    listId[tmp.Next].Root = tmp.Root;
                    stack.Push(listId[tmp.Next]);
                }
                if (tmp.Child != -1)
                {
                    listId[tmp.Child].Root = tmp.Id;
                    tmp = listId[tmp.Child];
                }
                else
                    if (stack.Count > 0)
                        tmp = stack.Pop();
                    else
                        tmp = null;
            }
            return (true);
        }

        /// <summary>
        /// The list position of each dimension is the index that ParamDef.Dimension refers to.
        /// </summary>
        private void readDimensions(System.Xml.XmlNodeList xmlNodes)
        {
            foreach (System.Xml.XmlNode item in xmlNodes)
            {
                ParamDim tmp = new ParamDim(item);
                dimensions.Add(tmp);
            }
        }

        /// <summary>
        /// The list position of each name is its bit number in AttribAll.
        /// </summary>
        private void readAttributes(System.Xml.XmlNodeList xmlNodes)
        {
            foreach (System.Xml.XmlNode item in xmlNodes)
            {
                attribDef.Add(item.InnerText);
            }
        }

        /// <summary>
        /// Numeric types whose "SKK" dimension text is "D" or "T" are retyped to DATE or TIME, so
        /// the value methods treat them as packed decimal digits. The check always uses "SKK",
        /// whatever lang is set to.
        /// </summary>
        private void checkTyps()
        {
            foreach (KeyValuePair<Int16, ParamDef> item in listId)
            {
                Int16 dim = item.Value.Dimension;
                String storageType = item.Value.Type;
                if (storageType == "SETVALUE" || storageType == "SETVALUE_DMM" || storageType == "SETVALUE_DMIN" || storageType == "SETVALUE_DMAX" || storageType == "INTEGER")
                {
                    // Dimension must be a valid index into the dimension list loaded before this
                    // step.
                    if (dimensions[dim].Dim["SKK"] == "D") item.Value.Type = "DATE";
                    if (dimensions[dim].Dim["SKK"] == "T") item.Value.Type = "TIME";
                }
            }
        }

        private void setAttrib()
        {
            int i;
            // Finds the bit whose name is "Nepreberat root nastavenie". If no name matches, the
            // loop ends at the count of names. For example, ten names without a match give a mask
            // of 1 << 10.
            for (i = 0; i < attribDef.Count; i++)
            {
                if (attribDef[i] == "Nepreberat root nastavenie")
                    break;
            }
            i = 1 << i;
            foreach (KeyValuePair<Int16, ParamDef> item in listId)
            {
                // Bit 0 sets both Zov and One, bit 2 sets One, and bit 1 sets OnlyStop.
                if ((item.Value.AttribAll & (0x00000001)) != 0x0)  // ZOV & Preberaj all
                {
                    item.Value.Attrib.Zov = true;
                    item.Value.Attrib.One = true;
                }
                if ((item.Value.AttribAll & (0x00000004)) != 0x0)  // Preberaj all
                    item.Value.Attrib.One = true;
                if ((item.Value.AttribAll & (i)) != 0x0)  // Neprenasat root nastavenie
                    item.Value.Attrib.RootNoCopy = true;
                if ((item.Value.AttribAll & (0x00000002)) != 0x0)  // Zapisovat iba v stope
                    item.Value.Attrib.OnlyStop = true;
                // Bits 6 and 7 of AttribAll give the access level from 0 to 3.
                item.Value.Attrib.Access = (ushort)((item.Value.AttribAll >> 6) & 3);
            }
            // Climbs from each parameter through its ancestors, taking the highest access level
            // and any Zov or One flag. The climb starts with the parameter itself.
            foreach (KeyValuePair<Int16, ParamDef> item in listId)
            {
                Int16 r = item.Value.Id;
                while (r >= 0)
                {
                    if (listId[r].Attrib.Access > item.Value.Attrib.Access) item.Value.Attrib.Access = listId[r].Attrib.Access;
                    if (listId[r].Attrib.Zov) item.Value.Attrib.Zov = true;
                    if (listId[r].Attrib.One) item.Value.Attrib.One = true;
                    // A node carrying the RootNoCopy bit passes on its own flags but stops the
                    // climb, so nothing above it is inherited. If the parameter itself carries the
                    // bit, it inherits nothing from its ancestors.
                    if (listId[r].Attrib.RootNoCopy) // Ak je root s nenadrenim default nastavenim - skonci rekurzia
                        break;
                    r = listId[r].Root;
                }
            }
            foreach (KeyValuePair<Int16, ParamDef> item in listId)
            {
                String storageType = item.Value.Type;
                // Only leaves of value types are shown in the editor, so grouping and command
                // nodes stay hidden.
                if (storageType != "ROOT" && storageType != "WINDOW" && storageType != "COMMAND" && storageType != "EVENT" && storageType != "COMMANDENUM" && item.Value.Child < 0)
                    item.Value.Attrib.Show = true;
                
                // Removing the double negation: a parameter is constant when its type is ROOT,
                // WINDOW, EVENT, MEMVALUE, CONSTANT or CALCULATE, when it has children, or when it
                // is Zov.
                if (!(!(storageType == "ROOT" || storageType == "WINDOW" || storageType == "EVENT" || storageType == "MEMVALUE" || storageType == "CONSTANT" || storageType == "CALCULATE")
                    && item.Value.Child < 0) || item.Value.Attrib.Zov)   // Konštatny premenne a ZOV premenne v editore nenastavujem
                    item.Value.Attrib.Const = true;
            }
        }

        private void setShortcutDefault()
        {
            foreach (KeyValuePair<Int16, ParamDef> item in listId)
            {
                if (item.Value.Type == "SHORTCUT")
                {
                    UInt32 Val = 0;
                    // Defaults are parsed with the Save culture. An unparsable default becomes the
                    // "not set" marker 65535. Every set receives the value in both the Default and
                    // the Online source.
                    if (!DecodeStrValue(item.Value.Id, 0, item.Value.ValueDef, ref Val, ParamSource.Default, ParamFormat.Save))
                    {
                        Val = 65535;
                    }

                    for (Int16 i = 0; i < maxSada; i++)
                    {
                        SetValue(item.Value.Id, i, Val, ParamSource.Default);
                        SetValue(item.Value.Id, i, Val, ParamSource.Online);
                    }
                }
            }
        }

        /// <summary>
        /// The func flag selects parameters that have a callback (true) or parameters that have
        /// none (false). Together, the two calls cover every non-shortcut parameter. An unparsable
        /// default becomes 0.
        /// </summary>
        private void setParamDefault(bool func)
        {
            foreach (KeyValuePair<Int16, ParamDef> item in listId)
            {
                if (item.Value.Type != "SHORTCUT" && listFunc.ContainsKey(item.Key) == func) // kvoli zavislostiam
                {
                    UInt32 Val = 0;
                    if (!DecodeStrValue(item.Value.Id, 0, item.Value.ValueDef, ref Val, ParamSource.Default, ParamFormat.Save))
                    {
                        Val = 0;
                    }

                    for (Int16 i = 0; i < maxSada; i++)
                    {
                        SetValue(item.Value.Id, i, Val, ParamSource.Default);
                        SetValue(item.Value.Id, i, Val, ParamSource.Online);
                    }
                }
            }
        }

        /// <summary>
        /// An index outside the option list gives an empty string instead of throwing.
        /// </summary>
        private string GetOption(ParamDef Par, Int16 Index)
        {
            if ((Index >= Par.Options.Count) || (Index < 0))
                return ("");
            else
                return (Par.Options[Index][lang].Text);
        }

        /// <summary>
        /// Par.Dimension must be a valid index into the dimension list, and the dimension must have
        /// a text for the current lang.
        /// </summary>
        public string GetDimension(ParamDef Par)
        {
            String dim = dimensions[Par.Dimension].Dim[lang];
            if (dim.Length > 0)
            {
                // A leading '+', '-' or '_' is stripped, so "_x" compares as "x" in the type
                // checks.
                if (dim[0] == '+' || dim[0] == '-' || dim[0] == '_')
                    dim = dim.Substring(1);
            }
            return dim;
        }

        public String GetName(Int16 Id)
        {
            if (!listId.ContainsKey(Id))
                return ("");
            else
                return (listId[Id].Name[lang]);
        }

        /// <summary>
        /// Formats as "Name [12]". An unknown Id gives " [12]".
        /// </summary>
        public string GetNameFull(Int16 Id)
        {
            return(GetName(Id) + " [" + Id.ToString() + "]");
        }

        /// <summary>
        /// Builds the path from the topmost ancestor down, separated by " \ ", without the
        /// parameter's own name. For example, the chain A, B, param gives "A \ B".
        /// </summary>
        public String GetPath(Int16 Id)
        {
            if (!listId.ContainsKey(Id))
                return ("");
            else
            {
                String path = "";
                Id = listId[Id].Root;
                while (Id >= 0)
                {
                    String tmp = GetName(Id);
                    if (path != "")
                    {
                        tmp += " \\ ";
                    }
                    path = tmp + path;
                    Id = listId[Id].Root;
                }
                return (path);
            }
        }

        /// <summary>
        /// Returns the option texts of the master in option order, or an empty list for any type
        /// that is not an enum.
        /// </summary>
        public List<String> GetEnum(Int16 Id, Int16 Sada, ParamSource Source = ParamSource.Online)
        {
            List<String> list = new List<string>();
            if (!listId.ContainsKey(Id)) return (list);
            else
            {
                Id = GetMaster(Id, Sada, Source);
                switch (listId[Id].Type)
                {
                    case "ENUM":
                    case "BITENUM":
                    case "COMMANDENUM":
                        {
                            foreach (Dictionary<string, ParamOption> value in listId[Id].Options)
                            {
                                list.Add(value[lang].Text);
                            }
                            break;
                        }
                }
            }
            return (list);
        }

        /// <summary>
        /// Each option description is expanded by Pretty. Unresolved placeholders are appended to
        /// Result as "?[ID=n: ...], " so the caller can collect them across many parameters.
        /// </summary>
        public List<String> GetEnumDesc(Int16 Id, Int16 Sada, ref String Result, ParamSource Source = ParamSource.Online, List<String> Prefix = null)
        {
            List<String> list = new List<string>();
            if (!listId.ContainsKey(Id)) return (list);
            else
            {
                Id = GetMaster(Id, Sada, Source);
                switch (listId[Id].Type)
                {
                    case "ENUM":
                    case "BITENUM":
                    case "COMMANDENUM":
                        {
                            string res;
                            string tmp = "";
                            foreach (Dictionary<string, ParamOption> value in listId[Id].Options)
                            {
                                list.Add(Pretty(value[lang].Desc, out res, Prefix));
                                if (res != "") tmp += res;
                            }
                            if (tmp != "") Result += "?[ID=" + Convert.ToString(Id) + ": " + tmp + "], ";
                            break;
                        }
                }
            }                
            return (list);
        }

        // Uklada do formatovaneho odseku Rtb popis pre danu premennu
        public void GetDesc(Int16 Id, Int16 Sada, RichTextBox Rtb, ParamSource Source = ParamSource.Online)
        {
            if (!listId.ContainsKey(Id)) return;
            String txt;
            String res;
            // The description texts come from the Id itself, but the option list comes from its
            // master, so a DPAR parameter shows its target's options.
            Int16 tId = GetMaster(Id, Sada, Source);
            FlowDocument fd = new FlowDocument();

            // Popis ID parametra
            txt = Pretty(listId[Id].Desc[lang], out res);
            if (!String.IsNullOrEmpty(txt))
            {
                Run run = new Run(txt);
                Paragraph para = new Paragraph();
                para.Inlines.Add(run);
                fd.Blocks.Add(para);
            }

            // Popis Hodnoty parametra
            txt = Pretty(listId[Id].ValDesc[lang], out res);
            if (!String.IsNullOrEmpty(txt))
            {
                Run run = new Run(txt);
                Paragraph para = new Paragraph();
                para.Inlines.Add(run);
                fd.Blocks.Add(para);
            }

            // Popis ENUMu
            string tType = listId[tId].Type;
            // Options are listed only for parameters that are shown or editable, each as a bold
            // name paragraph followed by its description.
            if ((tType == "ENUM" || tType == "BITENUM" || tType == "COMMANDENUM") && (IsShow(Id) || !IsConst(Id)))
            {
                foreach (Dictionary<string, ParamOption> value in listId[tId].Options)
                {
                    Bold bld = new Bold(new Run(value[lang].Text));
                    Paragraph para = new Paragraph();
                    para.Inlines.Add(bld);
                    fd.Blocks.Add(para);
                    Run run = new Run(Pretty(value[lang].Desc, out res));
                    para = new Paragraph();
                    para.Inlines.Add(run);
                    fd.Blocks.Add(para);
                }
            }
            // Replaces the whole document of the box rather than appending to it.
            Rtb.Document = fd;
        }

        // Vracia popis pre danu premennu
        public string GetDesc(Int16 Id, Int16 Sada, ParamSource Source = ParamSource.Online)
        {
            // Set and source are not used here; the text comes only from the parameter's own Desc.
            if (!listId.ContainsKey(Id)) return ("");
            else
            {
                string Res;
                return Pretty(listId[Id].Desc[lang], out Res);
            }
        }

        // Vracia popis pre danu premennu - prva cast
        public string GetDesc1(Int16 Id, ref String Result, List<String> prefix)
        {
            // Unresolved placeholders in Desc are appended to Result in the same "?[ID=n: ...], "
            // form as in GetEnumDesc.
            if (!listId.ContainsKey(Id)) return ("");
            else
            {
                String res = "";
                string txt = Pretty(listId[Id].Desc[lang], out res, prefix);
                if (res != "") Result += "?[ID=" + Convert.ToString(Id) + ": " + res + "], ";
                return txt;
            }
        }

        // Vracia popis pre danu premennu - druha cast
        public string GetDesc2(Int16 Id, ref String Result, List<String> prefix)
        {
            // Same as GetDesc1 but expands ValDesc.
            if (!listId.ContainsKey(Id)) return ("");
            else
            {
                String res = "";
                string txt = Pretty(listId[Id].ValDesc[lang], out res, prefix);
                if (res != "") Result += "?[ID=" + Convert.ToString(Id) + ": " + res + "], ";
                return txt;
            }
        }

        // Vracia hlasky pre danu premennu
        private string Pretty(string Text, out String Result, List<String> Prefix = null)
        {
            // Ak sa na pociatku popisu nachádza znak minus ("-"), tak sa neberie do uvahy
            if (!string.IsNullOrEmpty(Text) && Text[0] == '-')
                Text = Text.Substring(1);

            // Start is the index of the first character inside an open '{', or -1 outside braces.
            // Text after a '{' that is never closed is not emitted.
            int Start = -1;
            Boolean escape = false;
            string pri = "";
            Result = "";

            for (int i = 0; i < Text.Length; i++)
            {
                char c = Text[i];
                if (escape)
                {
                    escape = false;
                    // \n and \r both become a newline, \t becomes a tab, and \', \" and \\ become
                    // the character itself. Any other escaped character becomes a space.
                    switch (c)
                    {
                        case 'n': pri += "\n"; break;
                        case 'r': pri += "\n"; break;
                        case 't': pri += "\t"; break;
                        case '\'': pri += "'"; break;
                        case '"': pri += "\""; break;
                        case '\\': pri += "\\"; break;
                        default: pri += " "; break;
                    }
                }
                else
                {
                    if (Start < 0)
                    {
                        if (c == '\\')
                        {
                            escape = true;
                        }
                        else if (c == '$')
                        {
                            // An unescaped '$' also produces a newline.
                            pri += "\n";
                        }
                        else if (c == '{')
                        {
                            Start = i + 1;
                        }
                        else
                        {
                            pri += c;
                        }
                    }
                    else
                    {
                        if (c == '}')
                        {
                            Int32 lengt = i - Start;
                            Int16 id = -1;
                            int zowind;
                            // {eN} and {wN}, with N above 0, refer to the Nth error or warning
                            // bit. N-1 is split into a 32-bit word number and a bit number.
                            if (lengt >= 2 && (Text[Start] == 'e' || Text[Start] =='E' || Text[Start] == 'w' || Text[Start] == 'W'))
                            {
                                if (Int32.TryParse(Text.Substring(Start + 1, lengt - 1), out zowind) && zowind > 0)
                                {
                                    String define, cor;
                                    if (Text[Start] == 'e' || Text[Start] == 'E')
                                    {
                                        cor = "ZOV_ERROR";
                                        define ="e" + zowind.ToString();
                                    }
                                    else
                                    {
                                        cor = "ZOV_WARNING";
                                        define = "w" + zowind.ToString();
                                    }
                                    // For example, {e35} gives 34, which is word 1 and bit 2. Word
                                    // 0 uses ZOV_ERROR and later words add the number plus 1, so
                                    // this resolves to option 2 of ZOV_ERROR2.
                                    zowind--;
                                    Int32 n = zowind / 32;
                                    if (n > 0)
                                        cor += (n + 1).ToString();
                                    if (listDef.ContainsKey(cor))
                                    {
                                        id = listDef[cor].Id;
                                        n = zowind % 32;
                                        if (n < listDef[cor].Options.Count)
                                        {
                                            // Without a prefix list, the option text is inserted.
                                            // With one, the define is placed between consecutive
                                            // prefixes: ["(", ")"] gives "(e35)" and ["A", "B",
                                            // "C"] gives "Ae35Be35C".
                                            if (Prefix == null || Prefix.Count == 0)
                                                cor = listDef[cor].Options[n][lang].Text;
                                            else
                                            {
                                                cor = "";
                                                for (Int16 j = 0; j < (Prefix.Count - 1); j++)
                                                    cor = cor + Prefix[j] + define;
                                                cor += Prefix[Prefix.Count - 1];
                                            }
                                            pri += cor;
                                        }
                                        else
                                            id = -1;
                                    }
                                }
                            }
                            else if (lengt >= 3 && Text[Start + 1] == ':')
                            {
                                // The form {?:DEFINE} ignores its first character and looks up the
                                // define after the colon. It inserts "P[id] Name", or the prefix
                                // pattern around "p" plus the Id.
                                string define = Text.Substring(Start + 2, lengt - 2);
                                if (listDef.ContainsKey(define))
                                {
                                    id = listDef[define].Id;
                                    String cor;
                                    if (Prefix == null || Prefix.Count == 0)
                                        cor = "P[" + id.ToString() + "] " + GetName(id);
                                    else
                                    {
                                        cor = "";
                                        for (Int16 j = 0; j < (Prefix.Count - 1); j++)
                                            cor = cor + Prefix[j] + "p" + id.ToString();
                                        cor += Prefix[Prefix.Count - 1];
                                    }
                                    pri += cor;
                                }
                            }

                            // Anything not resolved is shown inline as "???[content]", and its
                            // content is appended to Result so callers can report it.
                            if (id < 0)
                            {
                                pri += ("???[" + Text.Substring(Start, lengt) + "]");
                                Result += Text.Substring(Start, lengt) + ", ";
                            }
                            // Resetting Start returns the parser to plain text after each closing
                            // brace.
                            Start = -1;
                        }
                    }
                }
            }
            return (pri);
        }
    }
}
