/*
 * Builds a Word-compatible HTML manual from a parameter definition file. The constructor loads the
 * parameters and picks the language and value format. Save then writes the page head, the
 * diagnostic menu tree, the warning and error tables and the settings menu tree through the shared
 * sw writer. RootSave walks one menu tree depth first with an explicit stack, writing headings for
 * groups and bordered tables for parameters. WarningSave lists the bit options of the numbered
 * warning and error parameters. Cross references are Word REF and PAGEREF fields that point at
 * bookmarks named p plus a parameter id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ALVOTOR.Params;
using static ALVOTOR.Params.ParamsColection;

namespace ALVOTOR.Tools
{
    /// <summary>
    /// Trieda pre generovanie manualu
    /// </summary>
    class ManualGenerator
    {
        private string fileOut;
        /// <summary>
        /// Column index into texts, so it must be 0, 1 or 2.
        /// </summary>
        private int language;
        /// <summary>
        /// Reader access level. Groups above it are left out, and parameters above it appear
        /// without values. Values below 2 also hide the service and system menus.
        /// </summary>
        private int access;
        private ParamsColection par;
        /// <summary>
        /// Rows are captions and columns are languages, indexed by language.
        /// </summary>
        private static string[,] texts = {  //NAME
                                { "VAROVANIA", "WARNINGS", "OSTRZEŻENIA" },
                                { "PORUCHY", "ERRORS", "USTERKI" },
                                //DESC
                                { "Skupina parametrov číslo ", "Group of parameters number ", "Numer grupy parametrów " },
                                { "Názov [ID]", "Name [ID]", "Nazwa [ID]" },
                                { "Popis", "Description", "Opis" },
                                { "Jedn.", "Dim.", "Jedn." },
                                { "Def.", "Def.", "Def." },
                                { "Výpis na displeji", "A sample disley", "Wyświetlanie na wyświetlaczu" },
                                { "str.", "page", "str."},
                                { "Pozri voľby parametra ", "Look choises of parameter's ", "Zobacz opcje parametrów " },
                                { "", "", "" }};
        /// <summary>
        /// Pieces of a Word field reference. RootSave puts the bookmark name between consecutive
        /// pieces. Save fills the list, and it is also handed to the description getters.
        /// </summary>
        public List<string> prefix = new List<string>();
        /// <summary>
        /// Open only inside Save, so RootSave and WarningSave must be called from there.
        /// </summary>
        private StreamWriter sw;
        private ParamFormat paramFormat;
        /// <summary>
        /// Text popisujúci chybu
        /// </summary>
        public string message = "";
        /// <summary>
        /// Konštrucktor triedy
        /// </summary>
        /// <param name="fileName">súbor súpisu parametrov</param>
        /// <param name="fileOut">súbor manualu</param>
        /// <param name="language">jazyk manualu</param>
        /// <param name="access">prístup do manaulu</param>
        public ManualGenerator(string fileName, string fileOut, int language, int access)
        {
            this.fileOut = fileOut;
            this.language = language;
            this.access = access;
            // lang is set through the static import. Language 2 uses Polish value formatting, and
            // any value other than 1 or 2 uses the Slovak settings.
            if (language == 1) { lang = "ENG"; paramFormat = ParamFormat.English; }
            else if (language == 2) { lang = "RUS"; paramFormat = ParamFormat.Polish; }
            else { lang = "SKK"; paramFormat = ParamFormat.Slovak; }
            // If loading fails, par stays null and message gets the text instead of an exception,
            // so callers check message before calling Save.
            try
            {
                par = new ParamsColection(fileName, new DeviceDef(1));
            }
            catch { message = $"File \"{fileName}\" is not valid xml file\n"; }
        }
        /// <summary>
        /// Uloženie manualu
        /// </summary>
        /// <returns>správy o uložení</returns>
        public string Save()
        {
            string ret = "";
            // Three pieces. The first opens a REF field. The second closes it, adds the localized
            // page word and opens a PAGEREF field. The third closes that field. With bookmark p12
            // the result reads: REF p12 (page PAGEREF p12).
            prefix.Add(
"\n\t\t\t<!--[if supportFields]><span style='mso-element:field-begin'></span>REF ");
            prefix.Add(
" \\h \\* MERGEFORMAT\n\t\t\t<span style='mso-element:field-separator'></span><![endif]-->\n\t\t\t<span>c l i c u p d a t e</span>\n\t\t\t<!--[if supportFields]><span style='mso-element:field-end'></span><span style='mso-spacerun:yes'>\u00A0</span><![endif]-->\n\t\t\t<span> (");
            prefix[prefix.Count - 1] += texts[8, language];
            prefix[prefix.Count - 1] +=
"</span>\n\t\t\t<!--[if supportFields]><span style='mso-element:field-begin'></span>PAGEREF ";
            prefix.Add(
" \\h \\* MERGEFORMAT\n\t\t\t<span style='mso-element:field-separator'></span><![endif]-->\n\t\t\t<span>clic update</span>\n\t\t\t<!--[if supportFields]><span style='mso-element:field-end'></span><![endif]-->)");
            try
            {
                // The file is written as UTF-8 with a byte order mark. On any exception the catch
                // returns the write error in place of the collected messages.
                using (sw = new StreamWriter(fileOut, false, new UTF8Encoding(true)))
                {
                    sw.AutoFlush = false;
                    sw.WriteLine(
@"<html xmlns:v=""urn:schemas-microsoft-com:vml""
xmlns:o=""urn:schemas-microsoft-com:office:office""
xmlns:w=""urn:schemas-microsoft-com:office:word""
xmlns:m=""http://schemas.microsoft.com/office/2004/12/omml""
xmlns=""http://www.w3.org/TR/REC-html40"">
<head>
<meta name=Generator content=""Microsoft Word 14"">
<meta name=Originator content=""Microsoft Word 14"">
<title>Manual</title>
<!--[if !mso]>
<style>
	v\:* {behavior:url(#default#VML);}
	o\:* {behavior:url(#default#VML);}
	w\:* {behavior:url(#default#VML);}
	.shape {behavior:url(#default#VML);}
</style>
<![endif]-->
<style><!--
	@page
	{
	size:21cm 29.7cm;  /* A4 */
	margin:1cm 1cm 1cm 1cm; /* Margins: 2.5 cm on each side */
	mso-page-orientation: portrait;
	}
	@page Section1 { }
	div.Section1 { page:Section1; }
	table
	{border-collapse: collapse;
	width: 100%;
	}
	table thead th {
	font-weight: bold;
	border: 2px solid #000000;
	}
	table tbody tr td {
	border-left: 1px solid #000000;
	border-bottom: 1px solid #000000;
	border-right: 1px solid #000000;
	}
--></style>
<!--[if gte mso 9]>
<xml>
	<w:WordDocument>
	<w:View>Print</w:View>
	<w:Zoom>100</w:Zoom>
	<w:DoNotOptimizeForBrowser/>
	</w:WordDocument>
</xml>
<![endif]-->
</head>
<body lang=SK>
<div class=WordSection1>");
                    short root;

                    // DefineToId returns a negative id for an unknown define, so each menu has a
                    // second define. The menu is skipped when both are missing.
                    root = par.DefineToId("PAR_MENU_DIAG");
                    if (root < 0)
                    {
                        root = par.DefineToId("PAR_MENU_M2");
                    }
                    if (root >= 0)
                    {
                        ret += RootSave(root);
                    }
                    // Warnings use anchor prefix w and errors e; rows 0 and 1 of texts supply
                    // their headings.
                    ret += WarningSave("ZOV_WARNING", 0, "w");
                    ret += WarningSave("ZOV_ERROR", 1, "e");
                    root = par.DefineToId("PAR_MENU_SET");
                    if (root < 0)
                    {
                        root = par.DefineToId("PAR_MENU_M1");
                    }
                    if (root >= 0)
                    {
                        ret += RootSave(root);
                    }
                    sw.WriteLine("</div>");
                    sw.WriteLine("</body>");
                    sw.WriteLine("</html>");
                    sw.Flush();

                }
            }
            catch(Exception e)
            {
                return $"File write error {e.Message}";
            }
            return ret;
        }
        /// <summary>
        /// Uloženie stromu parametrov v manuly
        /// </summary>
        /// <param name="root">root zoznam položiek na spracovanie</param>
        /// <returns></returns>
        private string RootSave(short root)
        {
            short act, child, nextDesc;
            string desc1, desc2, result, style;
            string errs = "";
            // Holds the sibling to resume with once a group's children are done. Its depth also
            // selects the heading level.
            Stack<short> stack = new Stack<short>();
            bool isTable = false;
            act = root;
            while (act >= 0 || stack.Count != 0)
            {
                // A negative act means the current level is exhausted. Popping resumes at the
                // parent's next sibling, which may also be negative and pop again.
                if (act < 0)
                {
                    act = stack.Pop();
                    continue;
                }
                child = par.GetChild(act);
                // The root's siblings are never visited, so the walk stays inside this tree.
                nextDesc = (act == root) ? (short)-1 : par.GetNext(act);
                ParamDef pt = par.GetParam(act);
                if (pt == null)
                {
                    act = nextDesc;
                    continue;
                }
                // Below access 2 the service and system menus are skipped together with their
                // whole subtrees.
                if (access < 2 && (pt.Define == "PAR_SERVIS" || pt.Define == "PAR_MENU_SERVIS"
                    || pt.Define == "PAR_MENU_SYSTEM"))
                {
                    act = nextDesc;
                    continue;
                }
                // The type is read from the id GetMaster returns, not from act. The same id lnk
                // later decides whether options are shown here or referenced elsewhere.
                short lnk = par.GetMaster(act, 0);
                string type = par.GetType(lnk);
                // Warning and error entries are treated as commands, so each gets a single closing
                // row.
                if (pt.Define.Contains("ZOV_ERROR") || pt.Define.Contains("ZOV_WARNING"))
                {
                    type = "COMMAND";
                }
                // A group above the reader's access is skipped with all its children. A plain
                // parameter above it is still listed and treated as isErr below.
                if (par.GetAccess(act) > access && (child >= 0 || type == "ROOT"))
                {
                    act = nextDesc;
                    continue;
                }
                desc1 = par.GetDesc1(act, ref errs, prefix);
                desc2 = par.GetDesc2(act, ref errs, prefix);
                if (child >= 0 || type == "ROOT") //Podskupina alebo root
                {
                    if (isTable)
                    {
                        isTable = false;
                        sw.WriteLine("</tbody></table>");
                        sw.WriteLine("<p><br></p>");
                    }
                    // Any open table is closed first. The heading level follows stack depth: h1 at
                    // the top, h4 from depth 3 on.
                    if (stack.Count == 0)
                        sw.WriteLine("<h1>" + par.GetName(act) + "</h1>");
                    else if (stack.Count == 1)
                        sw.WriteLine("<h2>" + par.GetName(act) + "</h2>");
                    else if (stack.Count == 2)
                        sw.WriteLine("<h3>" + par.GetName(act) + "</h3>");
                    else
                        sw.WriteLine("<h4>" + par.GetName(act) + "</h4>");
                    // Bookmark p{act} is the target of REF fields that point at this group.
                    sw.WriteLine($"<p>{texts[2, language]}<a name=p{act}>[{act}]</a></p>");
                    if (desc1 != "")
                        sw.WriteLine("<p>" + desc1 + "</p>");
                    if (desc2 != "")
                        sw.WriteLine("<p>" + desc2 + "</p>");
                    sw.WriteLine("<p><br></p>");
                    // The sibling is pushed before descending, so the walk returns to it after the
                    // children.
                    stack.Push(nextDesc);
                    act = child;
                    continue;
                }
                bool isErr = (par.IsZov(act) || par.GetAccess(act) > access);
                // A lastRow entry gets no detail row, so its own row draws the 2px bottom border.
                // This covers commands, and isErr parameters that are not enum types.
                bool lastRow = type == "COMMAND"
                    || isErr && type != "ENUM" && type != "BITENUM" && type != "COMMANDENUM";
                // The table opens at the first parameter after a heading. Its third caption
                // depends on isErr of that first parameter only.
                if (!isTable)
                {
                    isTable = true;
                    sw.WriteLine("<p class=Text2>" + par.GetPath(act) + "</p>");
                    sw.WriteLine("<table>");
                    result = "<thead><tr><th><p>";
                    result += texts[3, language];
                    result += "</p></th><th><p>";
                    result += texts[4, language];
                    result += "</p></th><th><p>";
                    result += isErr ? texts[5, language] : texts[6, language];
                    result += "</p></th></tr></thead>";
                    sw.WriteLine(result);
                    sw.WriteLine("<tbody>");
                }
                sw.WriteLine("\t<tr>");
                // CSS border widths run top, right, bottom, left. The first cell has a 2px left
                // edge, the last cell a 2px right edge, and the bottom is 2px when this row ends
                // the entry.
                style = lastRow ? "style='border-width:0 0 2px 2px'" : "style='border-width:0 0 1px 2px'";
                result = par.GetNameFull(act);
                sw.WriteLine($"\t\t<td {style}><p><a name=p{act}><b>{result}</b></a></p></td>");
                style = lastRow ? "style='border-width:0 0 2px 1px'" : "style='border-width:0 0 1px 1px'";
                // Enum types and closing rows show both descriptions here. Other values show desc2
                // in the range row below.
                if (type == "ENUM" || type == "BITENUM" || type == "COMMANDENUM" || lastRow)
                {
                    sw.WriteLine($"\t\t<td {style}><p>{desc1}</p><p>{desc2}</p></td>");
                }
                else
                {
                    sw.WriteLine($"\t\t<td {style}><p>{desc1}</p></td>");
                }
                style = lastRow ? "style='border-width:0 2px 2px 1px'" : "style='border-width:0 2px 1px 1px'";
                if (isErr)
                    result = par.GetStrDimension(act, 0);
                else
                    result = par.GetStrValueFull(act, 0, ParamSource.Default, paramFormat);
                sw.WriteLine($"\t\t<td {style}><p>{result}</p></td>");
                sw.WriteLine("\t</tr>");
                if (type == "ENUM" || type == "BITENUM" || type == "COMMANDENUM")
                {
                    // When the options belong to another parameter the reader can see, one row
                    // refers to it instead of repeating them. The bookmark p{lnk} is placed
                    // between each pair of prefix pieces.
                    if (act != lnk && par.GetAccess(lnk) <= access)
                    {
                        style = "style='border-width:0 2px 2px 2px'";
                        sw.WriteLine("\t<tr>");
                        result = $"\t\t<td {style} colspan=\"3\"><p>{texts[9, language]}";
                        for (int i = 0; i < prefix.Count - 1; i++)
                        {
                            result += $"{prefix[i]}p{lnk}";
                        }
                        result += prefix[prefix.Count - 1];
                        result += "</p></td>";

                        sw.WriteLine(result);
                        sw.WriteLine("\t</tr>");
                    }
                    else
                    {
                        // The default value decides which options of a BITENUM are drawn as set.
                        uint val = par.GetValue(act, 0);
                        List<string> lval = par.GetEnum(act, 0);
                        List<string> ldesc = par.GetEnumDesc(act, 0, ref errs, ParamSource.Default, prefix);
                        bool enterComent = true;
                        for (int i = 0; i < ldesc.Count; i++)
                        {
                            if (ldesc[i] != "")
                            {
                                enterComent = false;
                                break;
                            }
                        }
                        // When no option has a description, all options go in one row separated by
                        // |. Example: a BITENUM with default 5 and options A, B, C gives "■ A | □
                        // B | ■ C".
                        if (enterComent)
                        {
                            style = "style='border-width:0 2px 2px 2px'";
                            sw.WriteLine("\t<tr>");
                            result = $"\t\t<td {style} colspan=\"3\"><p>";
                            for (int i = 0; i < lval.Count; i++)
                            {
                                if (i != 0)
                                {
                                    result += " | ";
                                }
                                if (type == "BITENUM")
                                {
                                    result += (((val >> i) & 1) == 1) ? "■ " : "□ ";
                                }
                                result += lval[i];
                            }
                            result += "</p></td>";

                            sw.WriteLine(result);
                            sw.WriteLine("\t</tr>");
                        }
                        else
                        {
                            // Otherwise each option gets its own row, with its description
                            // spanning two columns. The last option closes the entry with a 2px
                            // bottom border.
                            for (int i = 0; i < lval.Count; i++)
                            {
                                sw.WriteLine("\t<tr>");
                                style = (i == lval.Count - 1) ? "style='border-width:0 0 2px 2px'" : "style='border-width:0 0 1px 2px'";
                                result = lval[i];
                                if (type == "BITENUM")
                                {
                                    result = (((val >> i) & 1) == 1) ? "■ " + result : "□ " + result;
                                }
                                sw.WriteLine($"\t\t<td {style}><p>{result}</p></td>");
                                style = (i == lval.Count - 1) ? "style='border-width:0 2px 2px 1px'" : "style='border-width:0 2px 1px 1px'";
                                sw.WriteLine($"\t\t<td {style} colspan=\"2\"><p>{ldesc[i]}</p></td>");
                                sw.WriteLine("\t</tr>");
                            }
                        }
                    }

                }
                else if (!lastRow) //SetValue
                {
                    // Range row for settable values. Its description cell carries desc2 plus notes
                    // for limits the reader can't see.
                    sw.WriteLine("\t<tr>");
                    style = "style='border-width:0 0 2px 2px'";
                    string extra;
                    string dep = "";
                    // DMM takes both limits from other parameters, DMIN only the minimum and DMAX
                    // only the maximum. RangeShortcut turns each referenced limit into a field or
                    // a placeholder.
                    if (type == "SETVALUE_DMM")
                    {
                        result = RangeShortcut(par.GetMinId(act, 0), out extra);
                        dep += extra;
                        result += " ÷ ";
                        result += RangeShortcut(par.GetMaxId(act, 0), out extra);
                        dep += extra;
                    }
                    else if (type == "SETVALUE_DMIN")
                    {
                        result = RangeShortcut(par.GetMinId(act, 0), out extra);
                        dep += extra;
                        result += " ÷ ";
                        result += par.GetStrMax(act, 0, ParamSource.Default, paramFormat);
                    }
                    else if (type == "SETVALUE_DMAX")
                    {
                        result = par.GetStrMin(act, 0, ParamSource.Default, paramFormat);
                        result += " ÷ ";
                        result += RangeShortcut(par.GetMaxId(act, 0), out extra);
                        dep += extra;
                    }
                    else if (type == "SHORTCUT")
                    {
                        result = "Signal";
                    }
                    else
                    {
                        result = par.GetStrMinFull(act, 0, ParamSource.Default, paramFormat);
                        result += " ÷ ";
                        result += par.GetStrMaxFull(act, 0, ParamSource.Default, paramFormat);
                    }
                    sw.WriteLine($"\t\t<td {style}><p>{result}</p></td>");
                    style = "style='border-width:0 2px 2px 1px'";
                    sw.WriteLine($"\t\t<td {style} colspan=\"2\"><p>{desc2}{dep}</p></td>");
                    sw.WriteLine("\t</tr>");
                }
                

                // A parameter continues with its sibling; groups already continued above.
                act = nextDesc;
            }
            // Closes the table left open by the tree's last parameter.
            if (isTable)
            {
                sw.WriteLine("</tbody></table>");
                sw.WriteLine("<p><br></p>");
            }
            // Description errors gathered through the ref argument of the getters.
            return errs;
        }
        /// <summary>
        /// Pomocná funkcia pre součastok parametrov rozsahu
        /// </summary>
        /// <param name="id">Parameter sočiastku rozsahu</param>
        /// <param name="note">>Poznámka pre zobrazenie v poznámkach</param>
        /// <returns>Reprezentácia sočiastku rozsahu</returns>
        private string RangeShortcut(short id, out string note)
        {
            // HEAD and END wrap the id into a REF field to bookmark p{id}. Unlike prefix, no page
            // reference is added.
            string HEAD = "\n\t\t\t<!--[if supportFields]><span style='mso-element:field-begin'></span>REF p";
            string END = " \\h \\* MERGEFORMAT\n\t\t\t<span style='mso-element:field-separator'></span><![endif]-->\n\t\t\t<span>c l i c u p d a t e</span>\n\t\t\t<!--[if supportFields]><span style='mso-element:field-end'></span><span style='mso-spacerun:yes'>\u00A0</span><![endif]-->\n";
            // A limit parameter above the reader's access shows as [%id] and is noted in the
            // description cell. Example: id 42 gives [%42] and <i>[*42]</i>.
            if (par.GetAccess(id) > access)
            {
                note = " <i>[*" + id + "]</i>";
                return "[%" + id + "]";
            }
            else
            {
                note = "";
                return HEAD + id + END;
            }

        }
        /// <summary>
        /// Uloženie hlásení
        /// </summary>
        /// <param name="zov">Trieda hlásení</param>
        /// <param name="text">Index textu</param>
        /// <param name="reference">Referencia</param>
        /// <returns></returns>
        private string WarningSave(string zov, int text, string reference)
        {
            string errs = "";
            string str;
            List<short> elems = new List<short>();
            // Heading and caption texts come from row index text; the table has a display-sample
            // column and a description column.
            sw.WriteLine("<h1>" + texts[text, language] + "</h1>");
            sw.WriteLine("<table>");
            str = "<thead><tr><th><p>";
            str += texts[7, language];
            str += "</p></th><th><p>";
            str += texts[4, language];
            str += "</p></th></tr></thead>";
            sw.WriteLine(str);
            sw.WriteLine("<tbody>");
            // Numbered defines are tried in order: zov itself, then zov2, zov3 and so on, until
            // one is missing.
            int i = 1;
            for (; ; i++)
            {
                str = (i == 1) ? zov : zov + i;
                short id = par.DefineToId(str);
                if (id < 0) break;
                // A skipped entry still advances i, so the higher numbers are still tried.
                if (par.GetAccess(id) > access) continue;
                string type = par.GetType(par.GetMaster(id, 0));
                if (type != "BITENUM") continue;
                elems.Add(id);
            }
            for (int j = 0; j < elems.Count; j++)
            {
                sw.WriteLine("\t<tr>");
                List<string> values = par.GetEnum(elems[j], 0);
                List<string> descs = par.GetEnumDesc(elems[j], 0, ref errs, ParamSource.Default, prefix);
                // At most 32 options are written, one per bit of a status word.
                for (i = 0; i < values.Count && i < 32; i++)
                {
                    // Only the last option of the last element draws the table's closing bottom
                    // border.
                    bool isEnd = (j == elems.Count - 1 && i == values.Count - 1);
                    sw.WriteLine("\t<tr>");
                    string style = isEnd ? "style='border-width:0 0 2px 2px'" : "style='border-width:0 0 1px 2px'";
                    // Anchor numbers run across elements. Example: bit 0 of the second kept
                    // warning gives w33. j counts only kept elements, so a skipped element shifts
                    // the numbers of those after it.
                    str = reference + (j * 32 + i + 1);
                    sw.WriteLine($"\t\t<td {style}><p><a name={str}><b>{values[i]}</b></a></p></td>");
                    style = isEnd ? "style='border-width:0 2px 2px 1px'" : "style='border-width:0 2px 1px 1px'";
                    sw.WriteLine($"\t\t<td {style}><p>{descs[i]}</p></td>");

                    sw.WriteLine("\t</tr>");
                }
            }
            sw.WriteLine("</tbody></table>");
            sw.WriteLine("<p><br></p>");
            return errs;
        }
    }
}
