// Stand-in for Visual Studio's command-table handling: reads the package's Dispatch.vsct and builds WinForms
// menus and toolbars from it, each item driven by the package's command (IMenuCommandService.FindCommand).
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.VisualStudio.Shell;

namespace VisualStudio
{
    /// <summary>The package's command table: its menus, groups and buttons and where each is placed.</summary>
    internal sealed class CommandTable
    {
        #region Shell menu ids (vsshlids.h)
        internal static readonly Guid guidSHLMainMenu = new Guid("D309F791-903F-11D0-9EFC-00A0C911004F");
        internal const int IDM_VS_TOOL_PROJWIN = 0x0003;
        internal const int IDG_VS_MM_FILEEDITVIEW = 0x0101;
        internal const int IDG_VS_MM_WINDOWHELP = 0x0105;
        internal const int IDM_VS_CTXT_PROJNODE = 0x0402;
        internal const int IDM_VS_CTXT_SOLNNODE = 0x0413;
        internal const int IDM_VS_CTXT_ITEMNODE = 0x0430;
        internal const int IDM_VS_CTXT_FOLDERNODE = 0x0431;
        internal const int IDM_VS_CTXT_WEBPROJECT = 0x0470;
        internal const int IDM_VS_CTXT_WEBFOLDER = 0x0471;
        internal const int IDM_VS_CTXT_WEBITEMNODE = 0x0472;
        #endregion

        /// <summary>A menu, group or button of the table.</summary>
        internal sealed class Entry
        {
            public CommandID Id;
            public string Name;
            public string Kind;
            public string Text;
            public HashSet<string> Flags;
        }

        private readonly Dictionary<CommandID, Entry> entries = new Dictionary<CommandID, Entry>();
        // (parent, child, priority) for each Parent element and each CommandPlacement.
        private readonly List<Tuple<CommandID, Entry, int>> links = new List<Tuple<CommandID, Entry, int>>();

        /// <summary>Reads the table at <paramref name="path"/>.</summary>
        internal CommandTable(string path)
        {
            XDocument doc = XDocument.Load(path);
            XNamespace ns = doc.Root.Name.Namespace;
            Dictionary<string, Guid> guids = new Dictionary<string, Guid>();
            Dictionary<string, int> ids = new Dictionary<string, int>();
            foreach (XElement g in doc.Descendants(ns + "GuidSymbol"))
            {
                string name = (string)g.Attribute("name");
                guids[name] = new Guid((string)g.Attribute("value"));
                foreach (XElement i in g.Elements(ns + "IDSymbol"))
                    ids[name + "/" + (string)i.Attribute("name")] = ParseInt((string)i.Attribute("value"));
            }
            Func<XElement, CommandID> id = e => new CommandID(guids[(string)e.Attribute("guid")],
                ids[(string)e.Attribute("guid") + "/" + (string)e.Attribute("id")]);

            foreach (XElement e in doc.Descendants().Where(x => x.Name == ns + "Menu" || x.Name == ns + "Group" || x.Name == ns + "Button"))
            {
                Entry entry = new Entry
                {
                    Id = id(e),
                    Name = (string)e.Attribute("id"),
                    Kind = e.Name.LocalName,
                    Text = (string)e.Descendants(ns + "ButtonText").FirstOrDefault(),
                    Flags = new HashSet<string>(e.Elements(ns + "CommandFlag").Select(f => f.Value.Trim())),
                };
                this.entries[entry.Id] = entry;
            }
            foreach (XElement e in doc.Descendants().Where(x => x.Name == ns + "Menu" || x.Name == ns + "Group" || x.Name == ns + "Button" || x.Name == ns + "CommandPlacement"))
            {
                XElement parent = e.Element(ns + "Parent");
                if (parent != null)
                    this.links.Add(Tuple.Create(id(parent), this.entries[id(e)], ParseInt((string)e.Attribute("priority") ?? "0")));
            }
        }

        private static int ParseInt(string s)
        {
            return s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? int.Parse(s.Substring(2), NumberStyles.HexNumber) : int.Parse(s);
        }

        /// <summary>The entries placed in <paramref name="parent"/>, by priority.</summary>
        internal IEnumerable<Entry> Children(CommandID parent)
        {
            return this.links.Where(l => l.Item1.Equals(parent)).OrderBy(l => l.Item3).Select(l => l.Item2);
        }

        /// <summary>The menus placed in the main menu bar (in one of the shell's IDG_VS_MM_ groups).</summary>
        internal IEnumerable<Entry> MainMenus()
        {
            return this.links.Where(l => l.Item1.Guid == guidSHLMainMenu && l.Item1.ID >= IDG_VS_MM_FILEEDITVIEW && l.Item1.ID <= IDG_VS_MM_WINDOWHELP)
                .OrderBy(l => l.Item1.ID).ThenBy(l => l.Item3).Select(l => l.Item2);
        }

        #region Building WinForms items
        /// <summary>Items for the groups of menu <paramref name="menu"/>, separated group by group.</summary>
        internal List<ToolStripItem> BuildItems(CommandID menu, Func<IMenuCommandService> commands, bool toolbar)
        {
            List<ToolStripItem> items = new List<ToolStripItem>();
            foreach (Entry group in this.Children(menu).Where(e => e.Kind == "Group"))
            {
                if (items.Count > 0)
                    items.Add(new ToolStripSeparator());
                foreach (Entry e in this.Children(group.Id))
                    items.Add(this.BuildItem(e, commands, toolbar));
            }
            return items;
        }

        /// <summary>An item for menu or button <paramref name="e"/>: clicking a button invokes its command from <paramref name="commands"/> (the package's command service, asked when used).</summary>
        internal ToolStripItem BuildItem(Entry e, Func<IMenuCommandService> commands, bool toolbar)
        {
            ToolStripItem item;
            if (e.Kind == "Menu")
            {
                ToolStripDropDownItem dropDown = toolbar ? (ToolStripDropDownItem)new ToolStripDropDownButton(e.Text) : new ToolStripMenuItem(e.Text);
                dropDown.DropDownItems.Add(new ToolStripSeparator());
                dropDown.DropDownOpening += delegate
                {
                    dropDown.DropDownItems.Clear();
                    dropDown.DropDownItems.AddRange(this.BuildItems(e.Id, commands, false).ToArray());
                    Refresh(dropDown.DropDownItems, commands());
                };
                item = dropDown;
            }
            else
            {
                item = toolbar ? (ToolStripItem)new ToolStripButton(e.Text) : new ToolStripMenuItem(e.Text);
                item.Click += delegate { IMenuCommandService service = commands(); Invoke(service == null ? null : service.FindCommand(e.Id)); };
            }
            item.Name = e.Name;
            item.Tag = e;
            return item;
        }

        /// <summary>Invokes <paramref name="command"/> if its status (queried first) lets it run.</summary>
        internal static void Invoke(MenuCommand command)
        {
            if (command == null)
                return;
            int status = command.OleStatus;
            if (command.Visible && command.Enabled)
                command.Invoke();
        }

        /// <summary>
        /// Queries each item's command (reading OleStatus raises BeforeQueryStatus), then applies
        /// Visible/Enabled/Checked/Text; a command the package has not defined stays as the table says.
        /// Separators show only between visible items. Returns whether any item is visible.
        /// </summary>
        internal static bool Refresh(ToolStripItemCollection items, IMenuCommandService commands)
        {
            foreach (ToolStripItem item in items)
            {
                Entry e = item.Tag as Entry;
                if (e == null)
                    continue;
                MenuCommand command = commands == null ? null : commands.FindCommand(e.Id);
                if (command == null)
                {
                    item.Available = !e.Flags.Contains("DefaultInvisible");
                    item.Enabled = e.Kind == "Menu";
                    continue;
                }
                int status = command.OleStatus;
                item.Available = command.Visible && command.Supported;
                // A menu's status only shows or hides it.
                item.Enabled = e.Kind == "Menu" || command.Enabled;
                ToolStripMenuItem menuItem = item as ToolStripMenuItem;
                if (menuItem != null)
                    menuItem.Checked = command.Checked;
                ToolStripButton button = item as ToolStripButton;
                if (button != null)
                    button.Checked = command.Checked;
                OleMenuCommand ole = command as OleMenuCommand;
                item.Text = ole != null && ole.Text != null ? ole.Text : e.Text;
            }
            bool any = false;
            ToolStripItem pending = null;
            foreach (ToolStripItem item in items)
            {
                if (item is ToolStripSeparator)
                {
                    item.Available = false;
                    if (any)
                        pending = item;
                }
                else if (item.Available)
                {
                    if (pending != null)
                        pending.Available = true;
                    pending = null;
                    any = true;
                }
            }
            return any;
        }
        #endregion
    }
}
