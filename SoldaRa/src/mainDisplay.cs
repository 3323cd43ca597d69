/*
 * Runs a tray configurator for one Windows service. The constructor reads the service infos
 * through ServiceInterface and loads the XML configuration into ConfigDatas. It then builds the
 * tray menu, builds one collapsible DeployPanel per root DataTable with nested panels for child
 * tables, and starts a one-second timer that polls the service state. Field controls are named
 * "Table:Column:Kind", which is how the handlers send an edit back to ConfigDatas and how
 * updateGraphicTable finds the control to refresh. mUpdating separates programmatic refreshes from
 * user edits, and mTableVisibility records which tables have a panel and whether it is deployed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.IO;
using System.Globalization;

namespace SoldaRa
{
    public partial class mainDisplay : Form
    {
        #region Constantes
        /// <summary>
        /// Command code passed to mService.sendCommand by a Send Event menu item whose text matches
        /// the configured up event.
        /// </summary>
        const int WM_USER_DEFINED_UP_EVENT = 128;
        /// <summary>
        /// Command code sent by any other Send Event item, which in updateEventList means the down
        /// event.
        /// </summary>
        const int WM_USER_DEFINED_DOWN_EVENT = 129;
        /// <summary>
        /// Vertical offset of the first root panel, leaving room for PanelHeader (20 pixels high,
        /// placed at y -1) and the Save button it holds.
        /// </summary>
        const int C_SPACE_TOP_FOR_BUTTON = 25;
        /// <summary>
        /// MainPanel is reset to this width at the start of each layout pass, before it is narrowed
        /// to the widest panel.
        /// </summary>
        const int C_WIDTH_WINDOW = 300;
        /// <summary>
        /// Fixed form height used by buildInterface and the minimum form height set by
        /// updateInterface.
        /// </summary>
        const int C_HEIGHT_WINDOW_MIN = 300;
        /// <summary>
        /// Width of the Delete button; the entry combo box is placed just after it, at x 50.
        /// </summary>
        const int C_WIDTH_TABLE_BUTTON_DELETE = 50;
        const int C_WIDTH_TABLE_COMBO_BOX = 70;
        const int C_WIDTH_TABLE_TITLE = 180;        
        /// <summary>
        /// Label column width, and the width of the Save button in the designer; fields start at x
        /// 100, beside their labels.
        /// </summary>
        const int C_WIDTH_TABLE_LABEL = 100;
        /// <summary>
        /// Field width; a label and its field together reach x 300, which usually sets the panel
        /// width computed at the end of buildGraphicTable.
        /// </summary>
        const int C_WIDTH_TABLE_FIELD = 200;
        /// <summary>
        /// Text of the combo box item that creates a row; comboBox_valueChanged compares the
        /// selected item with this exact string.
        /// </summary>
        private const string C_NEW_ENTRY_LABEL = "New Entry";
        #endregion

        #region Attributs privés
        /// <summary>
        /// Polling timer; it is stopped while an ERROR dialog is open, when the service is reported
        /// UNINSTALLED, and in closeInterface.
        /// </summary>
        private System.Windows.Forms.Timer m_Timer;
        /// <summary>
        /// Last state text shown in the tray; a balloon appears only when the new state text
        /// differs. Because it starts as "UNKNOW", a first poll that returns UNKNOW shows no
        /// balloon.
        /// </summary>
        private string previousStatusLabel = "UNKNOW";
        private ConfigDatas mConfigDatas;
        private ServiceInterface mService;
        /// <summary>
        /// True while code writes into the controls; every edit handler returns at once when it is
        /// set, so a refresh does not write its own values back into ConfigDatas.
        /// </summary>
        private bool mUpdating;
        /// <summary>
        /// Lets the Activated handler hide the form only on its first activation.
        /// </summary>
        private bool mFirstDisplay = true;
        /// <summary>
        /// Keys are the tables that already have a DeployPanel; values are whether that panel is
        /// deployed. buildGraphicTable adds the key, so a table reachable through two relations is
        /// built only once, under the first parent met.
        /// </summary>
        private Dictionary<string, bool> mTableVisibility;
        #endregion

        #region Accesseurs / Modificateurs



        #endregion

        #region Constructeur / Destructeur
        /// <summary>
        /// Must run after buildNotifyIcon, since each tick calls updateNotifyIcon, which reads
        /// entries 0 and 1 of notifyIcon1.ContextMenu. Each call subscribes the handler again, and
        /// the constructor calls it once.
        /// </summary>
        public void startStatusTimer()
        {
            m_Timer.Interval = 1000;
            m_Timer.Tick += new EventHandler(refreshStatusTick);
            m_Timer.Start();
        }
        /// <summary>
        /// Runs on the UI thread once a second, so the tray icon and the menu follow state changes
        /// made outside this program.
        /// </summary>
        private void refreshStatusTick(object sender, EventArgs e)
        {
            updateNotifyIcon();
        }
        /// <summary>
        /// Sequence: read the service infos, load the configuration, warn on an invalid default
        /// file, then build the tray menu, the panels and the polling timer. Any failure sets
        /// exitnow and skips the rest.
        /// </summary>
        public mainDisplay(string servicename)
        {
            // The timer is created before InitializeComponent, so m_Timer is never null when a
            // later step stops or starts it.
            m_Timer = new System.Windows.Forms.Timer();
            InitializeComponent();
            // Controle de service
            bool exitnow = false;
            try
            {
                mService = new ServiceInterface(servicename);
                // A null ExeDir is treated like an exception: the infos are unusable and the form
                // will close.
                if (mService.ServiceInfos.ExeDir == null)
                {
                    string caption = "Failed to get Service Infos";
                    string message = "An error occurred while attempting to get infos about service \n<" + mService.ServiceInfos.ServiceName + ">.\n" + "Application will exit.";
                    MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    exitnow = true;
                }

            }
            catch (Exception e)
            {
                string caption = "Failed to get Service Infos";
                string message = "An error occurred while attempting to get infos about service\n<" + servicename + ">.\n" + e.Message +"\n" + "Application will exit.";
                MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                exitnow = true;
            }

            // The configuration path is ConfigDir and ConfigFileName concatenated as they are, so
            // ConfigDir must end with a separator.
            if (!exitnow)
            {
                //build config file full path
                String fileConfigXml = mService.ServiceInfos.ConfigDir + mService.ServiceInfos.ConfigFileName;

                // Initialisation des données
                {
                    try
                    {
                        // The ConfigDatas constructor can raise SoldaRaException, whose caption
                        // becomes the dialog title; the application then exits.
                        mConfigDatas = new ConfigDatas(fileConfigXml);
                    }
                    catch (SoldaRaException ex)
                    {
                        MessageBox.Show(ex.Message, ex.caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        exitnow = true;
                    }
                }

                if (!exitnow)
                {
                    //si fichier de config par défaut invalide
                    if (!mConfigDatas.XMLLoaded && mConfigDatas.lastException != null)
                    {
                        // An XML file that failed to load with a recorded exception is only a
                        // warning; the application goes on with whatever Data holds.
                        string caption = mConfigDatas.lastException.caption;
                        string message = mConfigDatas.lastException.Message;
                        MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }

                    // Created before buildInterface, which reads and fills it through
                    // buildGraphicTable.
                    mTableVisibility = new Dictionary<string, bool>();

                    // Icone Systray
                    buildNotifyIcon();

                    // Interface
                    buildInterface();

                    //Affichage Status
                    startStatusTimer();

                    // Activated fires at every activation; mFirstDisplay limits the hiding to the
                    // first one, so the form starts in the tray and later appears only through
                    // Edit Configuration.
                    this.Activated += (s, ev) =>
                    {
                        // Cache la fenetre au premier lancement, elle sera visible grace a l'icone
                        if (mFirstDisplay)
                        {
                            mFirstDisplay = false;
                            hideInterface();
                        }
                    };

                }
            }

            if (exitnow)
            {                
                // On failure the close waits for the first Activated event instead of running
                // inside the constructor.
                this.Activated += (s, ev) => { closeInterface(); };
            }
        }

        private void buildNotifyIcon()
        {
            // The order of the items below matters: updateNotifyIcon enables and disables Start
            // and Stop by their positions 0 and 1.
            ContextMenu menu = new ContextMenu();

            menu.MenuItems.Add("Start service", new EventHandler(startServiceToolStripMenuItem_Click));
            menu.MenuItems.Add("Stop service", new EventHandler(stopServiceToolStripMenuItem_Click));
            menu.MenuItems.Add("Show Status", new EventHandler(showStatusToolStripMenuItem_Click));
            // The Send Event item gets a Name so that updateEventList can find it by key and fill
            // its submenu.
            menu.MenuItems.Add(new MenuItem("Send Event") { Name = "EventList" });
            MenuItem separator1 = new MenuItem("-");
            separator1.Index = 1;
            menu.MenuItems.Add(separator1);
            menu.MenuItems.Add("Edit Configuration",  new EventHandler(editToolStripMenuItem_Click));
            MenuItem separator = new MenuItem("-");
            separator.Index = 1;
            menu.MenuItems.Add(separator);
            menu.MenuItems.Add("Show Logs", new EventHandler(showLogsToolStripMenuItem_Click));
            menu.MenuItems.Add("View Help", new EventHandler(viewHelpToolStripMenuItem_Click));
            menu.MenuItems.Add("About", new EventHandler(aboutToolStripMenuItem_Click));
            menu.MenuItems.Add("Exit", new EventHandler(closeWithoutSaveToolStripMenuItem_Click));

            // The menu must be attached before updateNotifyIcon runs, since that method indexes
            // notifyIcon1.ContextMenu.MenuItems.
            this.notifyIcon1.ContextMenu = menu;
            notifyIcon1.Visible = true;
            updateNotifyIcon();
            // Fills the Send Event submenu from the loaded configuration; saveConfig calls it
            // again after a successful write.
            updateEventList();
            
        }

        /// <summary>
        /// Maps the polled ServiceState to an icon, a balloon icon and the enabled state of Start
        /// and Stop. For example, RUNNING gives the green icon, disables Start and enables Stop.
        /// UNINSTALLED stops polling and exits the thread without touching the icon.
        /// </summary>
        private void updateNotifyIcon()
        {
            notifyIcon1.BalloonTipTitle = mService.ServiceInfos.ServiceName + " Configurator";
            

            // The service is queried again on every call, so the tick, the start and stop items
            // and saveConfig each show a fresh state.
            ServiceState state = mService.getState();
            string strState;
            switch (state)
            {
                case ServiceState.WAITING:
                    strState = "WAITING";
                    notifyIcon1.ContextMenu.MenuItems[0].Enabled = true;
                    notifyIcon1.ContextMenu.MenuItems[1].Enabled = true;
                    notifyIcon1.Icon = Resource1.OmnicastGW_icon_16_red;
                    notifyIcon1.BalloonTipIcon = ToolTipIcon.Info;
                    break;

                case ServiceState.RUNNING:
                    strState = "RUNNING";
                    notifyIcon1.ContextMenu.MenuItems[0].Enabled = false;
                    notifyIcon1.ContextMenu.MenuItems[1].Enabled = true;
                    notifyIcon1.Icon = Resource1.OmnicastGW_icon_16_green;
                    notifyIcon1.BalloonTipIcon = ToolTipIcon.Info;
                    break;

                case ServiceState.STOPPED:
                    strState = "STOPPED";
                    notifyIcon1.ContextMenu.MenuItems[0].Enabled = true;
                    notifyIcon1.ContextMenu.MenuItems[1].Enabled = false;
                    notifyIcon1.Icon = Resource1.OmnicastGW_icon_16_red;
                    notifyIcon1.BalloonTipIcon = ToolTipIcon.Info;
                    break;

                case ServiceState.ERROR:
                    strState = "ERROR";
                    // The ERROR case shows mService.lastException, so that value must be set
                    // whenever getState returns ERROR. It is shown when the state turns to ERROR,
                    // with the polling held meanwhile so that no other box stacks on it.
                    if (strState != previousStatusLabel)
                    {
                        m_Timer.Stop();
                        MessageBox.Show(mService.lastException.Message, mService.lastException.caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        m_Timer.Start();
                    }

                    notifyIcon1.ContextMenu.MenuItems[0].Enabled = false;
                    notifyIcon1.ContextMenu.MenuItems[1].Enabled = true;
                    notifyIcon1.Icon = Resource1.OmnicastGW_icon_16_red;
                    notifyIcon1.BalloonTipIcon = ToolTipIcon.Error;
                    break;
                case ServiceState.UNINSTALLED:
                    // No strState is set and previousStatusLabel is left as it is, because the
                    // method returns before the balloon step.
                    m_Timer.Stop();
                    closeInterface();
                    return;
                        
                // UNKNOW and any value not listed share this branch, with Start disabled and Stop
                // enabled.
                case ServiceState.UNKNOW:
                default:
                    strState = "UNKNOW";
                    notifyIcon1.ContextMenu.MenuItems[0].Enabled = false;
                    notifyIcon1.ContextMenu.MenuItems[1].Enabled = true;
                    notifyIcon1.Icon = Resource1.OmnicastGW_icon_16_red;
                    notifyIcon1.BalloonTipIcon = ToolTipIcon.Warning;
                    break;
            }

            // Balloon and tooltip change only on a state change. Example: previousStatusLabel
            // "UNKNOW" and a poll returning RUNNING show "name : RUNNING" and store RUNNING; the
            // next RUNNING poll skips this block.
            if (strState != previousStatusLabel)
            {
                notifyIcon1.BalloonTipText = mService.ServiceInfos.ServiceName + " : " + strState;
                // The argument is the requested timeout in milliseconds.
                notifyIcon1.ShowBalloonTip(30000);
                notifyIcon1.Text = mService.ServiceInfos.ServiceName + " status : " + strState;
                previousStatusLabel = strState;
            }

        }
        
        /// <summary>
        /// Rebuilds the Send Event submenu so that it lists only the events named as up or down
        /// events in the Monitoring table; it does nothing when the Send Event item is not in the
        /// menu.
        /// </summary>
        private void updateEventList()
        {
            //On ne fait une update que si l'entrée existe dans le menu
            if (notifyIcon1.ContextMenu.MenuItems.ContainsKey("EventList"))
            {
                MenuItem eventList = notifyIcon1.ContextMenu.MenuItems["EventList"];
                // The submenu is cleared first, so that calling this again after a save does not
                // add each item twice.
                eventList.MenuItems.Clear();

                //Si table Monitoring existe
                if (mConfigDatas.Data.Tables["Monitoring"] != null)
                {
                    
                    // Only the first Monitoring row is read; its upEvent and downEvent values are
                    // the names matched below.
                    DataRow monitoringRow = mConfigDatas.Data.Tables["Monitoring"].Rows[0];
                    string AcServerUpEventName = monitoringRow["upEvent"].ToString();
                    string AcServerDownEventName = monitoringRow["downEvent"].ToString();

                    //On rajoute un menu pour chaque event correpondant s'il existe
                    foreach (DataRow row in mConfigDatas.Data.Tables["event"].Rows)
                    {
                        // An event row gets a menu item only when its name equals one of those two
                        // names, so at most one item is added per matching row.
                        if (row["name"].ToString() == AcServerUpEventName || row["name"].ToString() == AcServerDownEventName) 
                        {
                            String menuString = "Send <" + row["name"].ToString() + ">";
                            MenuItem eventItem = new MenuItem(menuString);
                            // The handler takes the up or down code from the clicked item's text,
                            // not from the row, so the names captured here must still match when
                            // the item is clicked.
                            eventItem.Click += (o, ev) =>
                            {
                                // Example: with upEvent "A", the item "Send <A>" sends
                                // WM_USER_DEFINED_UP_EVENT and any other item sends
                                // WM_USER_DEFINED_DOWN_EVENT.
                                int command = (((MenuItem)o).Text == "Send <" + AcServerUpEventName + ">") ? WM_USER_DEFINED_UP_EVENT : WM_USER_DEFINED_DOWN_EVENT;
                                // A false result from sendCommand is silent; only a success is
                                // written to the console.
                                if (mService.sendCommand(command))
                                {
                                    Console.WriteLine("Command send : " + command);
                                }
                            };
                            eventList.MenuItems.Add(eventItem);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the panels once and sizes the form to them; updateInterface then fills the values
        /// and stacks the panels again.
        /// </summary>
        private void buildInterface()
        {
            // Removes any earlier panels before the root tables are rebuilt.
            MainPanel.Controls.Clear();

            int height = C_HEIGHT_WINDOW_MIN;
            int additionnalWidth = 40;  // Corresponds to scrollbars etc...
            int maxWidth = 0;

            // Panels stack downward from below the Save button, each placed at the running top.
            int top = C_SPACE_TOP_FOR_BUTTON;
            MainPanel.Width = C_WIDTH_WINDOW;
            DataSet mDataSet = mConfigDatas.Data;

            foreach (DataTable table in mDataSet.Tables)
            {
                // Tree like view
                if (table.ParentRelations.Count <= 0 && !mTableVisibility.ContainsKey(table.TableName))
                {
                    // Only tables with no parent relation are built here; buildGraphicTable builds
                    // each child table inside its parent's panel.
                    Control panel = buildGraphicTable(table, MainPanel);
                    panel.Location = new Point(panel.Location.X, top);
                    top += panel.Height;
                    if (panel.Width > maxWidth)
                    {
                        maxWidth = panel.Width;
                    }
                }
            }
            // Form width is the widest root panel plus 40. Example: panels 320 and 300 wide give a
            // form 360 wide and 300 high.
            this.Size = new System.Drawing.Size(maxWidth + additionnalWidth, height);
            // Min width equals max width, so the form can be resized only vertically, up to the
            // screen height.
            this.MinimumSize = this.Size;
            this.MaximumSize = new Size(this.Size.Width, Screen.PrimaryScreen.Bounds.Height);
            MainPanel.Width = maxWidth;
            MainPanel.MinimumSize = new Size(MainPanel.Width,0);
            MainPanel.MaximumSize = new Size(MainPanel.Width, 0);
            // Fills the field values and the combo boxes and sets the panels' visibility, all
            // under mUpdating.
            updateInterface();
        }

        private Control buildGraphicTable(DataTable aDataTable, Control parent)
        {
            // Dictionary.Add throws on a duplicate key, so both callers check ContainsKey before
            // calling this method.
            mTableVisibility.Add(aDataTable.TableName, false);

            /**
             *  cadre des tables
             */
            DeployPanel panel = new DeployPanel();
            // The name ends in ":DeployPanel"; updateInterface and updateGraphicTable take the
            // table name from the next-to-last part of the name split on ':', so table names must
            // not contain ':'.
            panel.Name = aDataTable.TableName + ":DeployPanel";
            Console.WriteLine("table <" + aDataTable.TableName + ">");
            // Drops the first and last character of DisplayExpression; an expression shorter than
            // two characters makes Substring throw.
            panel.Text = aDataTable.DisplayExpression.Substring(1, aDataTable.DisplayExpression.Length - 2);
            panel.Width = 310;
            panel.Location = new System.Drawing.Point(0, 0);
            // Deploying or collapsing any panel reruns the full layout, which reads panel.deployed
            // into mTableVisibility.
            panel.DeployStateChanged += new BoolEventHandler((o, ev) => { updateInterface(); });

            // Tables whose occurrences are not exactly 1..1 get a Delete button and an entry
            // selector.
            int minOccurs = mConfigDatas.getOccurs(aDataTable).minOccurs;
            int maxOccurs = mConfigDatas.getOccurs(aDataTable).maxOccurs;

            const int C_SPACE_TOP_LOCAL = 0;
			int top = C_SPACE_TOP_LOCAL;
            const int C_HEIGTH_DEFAULT = 20;

            if (minOccurs != 1 || maxOccurs != 1)
            {
                // bouton delete fiche
                Button buttonDelete = new Button();
                buttonDelete.Text = "Delete";
                buttonDelete.Visible = false;
                buttonDelete.Name = aDataTable.TableName + ":Button:delete";
                // The Delete button starts hidden; updateGraphicTable shows it only when one more
                // entry can be removed without going below minOccurs.
                buttonDelete.Size = new System.Drawing.Size(C_WIDTH_TABLE_BUTTON_DELETE, C_HEIGTH_DEFAULT);
                buttonDelete.Location = new Point(0, top);
                buttonDelete.Click += new System.EventHandler(button_delete_clicked);
                panel.Controls.Add(buttonDelete);

                ComboBox comboBox = new ComboBox();
                comboBox.Name = aDataTable.TableName + ":ComboBox";
                comboBox.Size = new System.Drawing.Size(C_WIDTH_TABLE_COMBO_BOX, C_HEIGTH_DEFAULT);
                // The combo box sits just right of the Delete button, at x 50, on the same row.
                comboBox.Location = new Point(buttonDelete.Width, top);
                comboBox.SelectedValueChanged += new System.EventHandler(comboBox_valueChanged);

                panel.Controls.Add(comboBox);
                if (minOccurs == 1 && minOccurs == maxOccurs)
                {
                    comboBox.Visible = false;
                }
                // Field rows start 25 pixels lower when the selector row is present.
                top += C_HEIGTH_DEFAULT + 5;
            }


            // Shared sizes for the rows: labels 100 by 20, fields 200 by 20.
            Size sizeLabel = new Size(C_WIDTH_TABLE_LABEL, C_HEIGTH_DEFAULT);
            Size sizeField = new Size(C_WIDTH_TABLE_FIELD, C_HEIGTH_DEFAULT);

            /**
             * ajout des champs de la table courante
             */
            foreach (DataColumn column in aDataTable.Columns)
            {
                //Fix Spaghetti : 
                // Pour masquer un champ xml, il suffit de lui affecter une valeur de type hidden
                // Nous avons constaté que dans certains cas le type hidden n'est pas affecté à la propriété MappingType
                // Dons nous contrôlons également qu'elle ne contienne pas le marqueur de masquage (ie @@ en préfixe)
                if ((column.ColumnMapping != System.Data.MappingType.Hidden) && (!column.ColumnName.Contains(ConfigDatas.PREFIX_HIDDEN_FIELD)))
                {

                    // Each visible column gets a label and one input control on the same row, both
                    // at the current top.
                    Label label = new Label();
                    // Label names use the "Table:Column:label" pattern like the input controls,
                    // but no handler acts on labels.
                    label.Name = aDataTable.TableName + ":" + column.ColumnName + ":label";
                    label.Text = column.Caption;
                    label.Size = sizeLabel;
                    label.Location = new Point(0, top);

                    // Ajout d'une helpBox
                    string fieldName = aDataTable.TableName + "." + column.ColumnName;
                    // The help text is looked up as "Table.Column"; if FieldHelp throws, the label
                    // gets no tooltip and the error is only written to the console.
                    try
                    {
                        ToolTip help = new ToolTip();
                        string htmlHelp = mConfigDatas.FieldHelp(fieldName);
                        help.SetToolTip(label, htmlHelp);
                        Console.WriteLine("HELP ADDED FOR <{0}> : {1}", fieldName, htmlHelp);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("UNABLE TO GET HELP FOR <{0}> : {1}", fieldName, e.Message);
                    }

                    panel.Controls.Add(label);

                    // Boolean columns get a CheckBox and every other type gets a TextBox;
                    // updateGraphicTable makes the same choice to find the control again by name.
                    if (column.DataType == typeof(bool))
                    {
                        CheckBox checkBox = new CheckBox();
                        checkBox.Name = aDataTable.TableName + ":" + column.ColumnName + ":Checkbox";
                        checkBox.Location = new Point(label.Width, top);
                        checkBox.Size = sizeField;
                        checkBox.CheckedChanged += new System.EventHandler(checkBox_checkedChanged);
                        top += checkBox.Height;

                        panel.Controls.Add(checkBox);
                    }
                    else
                    {
                        // The password check below only switches on masking; the text box
                        // otherwise works like any other field.
                        TextBox textbox = new TextBox();

                        // Make password fields appear as such
                        try
                        {
                            // Reads a non-public DataColumn property and its non-public Name
                            // property through reflection. If either is missing, the null result
                            // throws inside the try, and the field stays a plain text box.
                            PropertyInfo aPropertyInfo = column.GetType().GetProperty("SimpleType",
                                  BindingFlags.Instance | BindingFlags.NonPublic);
                            object simpleTypeDefinitionObj = aPropertyInfo.GetValue(column, null);
                            PropertyInfo nameInfo = simpleTypeDefinitionObj.GetType().GetProperty("Name",
                                BindingFlags.Instance | BindingFlags.NonPublic);
                            string simpleTypeDefinition = (string)nameInfo.GetValue(simpleTypeDefinitionObj, null);
                            // Only the exact simple type name "passwordType" masks the input.
                            if ("passwordType" == simpleTypeDefinition)
                            {
                                textbox.UseSystemPasswordChar = true;
                            }
                        }
                        catch (Exception)
                        {
                            // nothing to do
                        }

                        // The handlers read the table and column from the first two parts of this
                        // name split on ':'.
                        textbox.Name = aDataTable.TableName + ":" + column.ColumnName + ":TextBox";
                        textbox.Location = new Point(label.Width, top);
                        textbox.Size = sizeField;
                        textbox.TextChanged += new System.EventHandler(textBox_textChanged);
                        // The next row starts below this control, by the control's own height.
                        top += textbox.Height;
                        panel.Controls.Add(textbox);
                    }
                }
            }
            // A 20-pixel gap separates the fields from the child panels; updateGraphicTable adds
            // the same gap.
            top += sizeField.Height;

            // Child tables are built recursively inside this panel, below its fields, unless a
            // panel already exists for them.
            foreach (DataRelation relation in aDataTable.ChildRelations)
            {
                //Si la table n'est pas déjà contenue dans une autre table
                if (!mTableVisibility.ContainsKey(relation.ChildTable.TableName))
                {
                        // The child panel is placed at this panel's running top, and its height is
                        // added so the next child goes below it.
                        Control child = buildGraphicTable(relation.ChildTable, panel);
                        child.Location = new Point(child.Location.X, top);
                        top += child.Height;
                }
            }

            // Width is the rightmost edge of any child control. Example: a label at 0 plus a field
            // at 100 and 200 wide give 300, which replaces the width of 310 set above.
            int aWidth = 0;
            foreach (Control c in panel.Controls)
            {
                if (c.Location.X + c.Width > aWidth)
                    aWidth = c.Location.X + c.Width;
            }
            // Height is the running top, so the panel ends right after the gap that follows its
            // last child.
            panel.Size = new Size(aWidth, top);

            Console.WriteLine("Panel <" + panel.Name + "> : size = " + panel.Size.ToString());
            Console.WriteLine("Panel <" + panel.Name + "> : location = " + panel.Location.ToString());

            // Root panels go into MainPanel, child panels into their parent's DeployPanel.
            parent.Controls.Add(panel);

            return panel;
        }
        private void updateInterface()
        {
            // Blocks the edit handlers, since filling the text boxes and the combo boxes below
            // raises their change events.
            mUpdating = true;
            // Layout is suspended while every panel is moved and resized, and resumed before the
            // scroll position is restored.
            SuspendLayout();

            // Starts from the default width; the real width is set once the widest panel is known.
            MainPanel.Width = C_WIDTH_WINDOW;

            int height = C_HEIGHT_WINDOW_MIN;
            int additionnalWidth = 40;  // Corresponds to scrollbars etc...
            int maxWidth = 0;

            int top = C_SPACE_TOP_FOR_BUTTON;
            DataSet mDataSet = mConfigDatas.Data;


            // Scroll position saved before the panels move, so the view can be put back
            // afterwards.
            int scroll = MainPanel.VerticalScroll.Value;
            foreach (Control control in MainPanel.Controls)
            {
                // Only controls whose name maps to a table in mTableVisibility are refreshed and
                // stacked; each name must contain at least one ':' or the index below is out of
                // range.
                string[] nameparts = control.Name.Split(':');
                // Next-to-last part of the name: "Config:DeployPanel" gives "Config".
                string tableName = nameparts[nameparts.Count() - 2];

                //Si la table est dans le joli XML, sinon c'est soit une table hidden, soit le botuon de save
                if (mTableVisibility.ContainsKey(tableName))
                {
                        // Refreshes the values of the panel and all its child panels, and sets its
                        // height from what is deployed.
                        updateGraphicTable(mDataSet.Tables[tableName], control);
                    // In an AutoScroll panel, child locations are relative to the visible area, so
                    // the offset subtracts the current scroll.
                    if (MainPanel.VerticalScroll.Visible)
                    {
                        //trick with scrollbar
                        control.Location = new Point(control.Location.X, top - scroll);
                    }
                    else
                    {
                        control.Location = new Point(control.Location.X, top);
                    }

                    // The next root panel goes right below this one, using the height that
                    // updateGraphicTable just set.
                    top += control.Height;
                    if (control.Width > maxWidth)
                    {
                        maxWidth = control.Width;
                    }
                }
            }
            // The minimum width follows the widest panel plus 40; the height stays at 300.
            this.MinimumSize = new Size(maxWidth + additionnalWidth, height);
            // Max width is the current form width, so the user cannot widen the form past it.
            this.MaximumSize = new Size(this.Size.Width, Screen.PrimaryScreen.Bounds.Height);
            MainPanel.Width = maxWidth;
            // MainPanel takes the stacked height of all root panels.
            MainPanel.Height = top;
            //la hauteur est dynamique, s'adapte au besoins d l'utilisateur.
            MainPanel.MinimumSize = new Size(MainPanel.Width, 0);
            MainPanel.MaximumSize = new Size(MainPanel.Width, 0);
            // The header stays 20 pixels narrower than the content.
            PanelHeader.Width = MainPanel.Width - 20;
            //Gere la taille de la fenetre
            if (this.Height < MainPanel.Height)
            {
                MainPanel.Location = new Point(MainPanel.Location.X, top - scroll);
            }
            ResumeLayout();
            // VerticalScroll.Value throws outside its range, so the saved value is restored only
            // while it is below the new Maximum.
            if (scroll < MainPanel.VerticalScroll.Maximum)
            {
                MainPanel.VerticalScroll.Value = scroll;
            }
            PerformLayout();
            // Handlers answer user edits again only after the whole refresh, the restored scroll
            // included.
            mUpdating = false;
        }

        // Cette fonction permet de mettre à jour l'affichage,
        // Si nécessaire elle met à jour le panel, y rajoute/en enlèves des champs ou supprimes le panel si non visible
        // Elle met également à jour les valeurs des champs du panel passé en paramètre
        // Elle retourne le controle rempli
        private Control updateGraphicTable(DataTable aDataTable, Control aControl)
        {
            // top walks down the panel, adding each row and child, and becomes the panel height at
            // the end.
            const int C_SPACE_TOP_LOCAL = 0;
            int top = C_SPACE_TOP_LOCAL;
            const int C_HEIGTH_DEFAULT = 20;

            //update current table's visibility
            if (aControl is DeployPanel)
            {
                // A DeployPanel's current deployed state, set by the user, is copied into
                // mTableVisibility before anything reads it.
                DeployPanel panel = (DeployPanel)aControl;
                mTableVisibility[aDataTable.TableName] = panel.deployed;

                //the parent of the main panel is tha "Save and Apply" button, the parent of another panel name matches to a table
                string idMainName = mConfigDatas.Data.Tables[0].TableName + ":DeployPanel";
                // Compares the parent's name with the panel name of Tables[0]; root panels have
                // MainPanel as parent, so they take the else branch.
                if (panel.Parent.Name == idMainName)
                {
                    // Only panels placed directly inside the panel of Tables[0] get Interactive
                    // set to true.
                    panel.Interactive = true; //the main cannot be hide by user action
                }
                else
                {
                    panel.Interactive = false; //other panel can, fonction of their parent(s) status
                }

            }

            //la checkbox de la table est à part, pour gerer si la table est visible
            String controlName = aDataTable.TableName + ":CheckBox";
            if (aControl.Controls.ContainsKey(controlName))
            {
                CheckBox aCheckBox = (CheckBox)aControl.Controls[controlName];
            }

            // Occurrence limits decide below whether Delete is shown and whether New Entry is
            // offered.
            int minOccurs = mConfigDatas.getOccurs(aDataTable).minOccurs;
            int maxOccurs = mConfigDatas.getOccurs(aDataTable).maxOccurs;

            bool enableEntries = false;
            bool VisibiliteBoutonDelete = true;
            // -1 means no row is selected for this table.
            if (mConfigDatas.IdSelected(aDataTable.TableName) == -1)
            {
                // With entries but no selection, the first entry is selected, converted from combo
                // position 0 to its row index.
                if (mConfigDatas.getEntries(aDataTable.TableName).Count() > 0)
                {
                    mConfigDatas.IdSelected(aDataTable.TableName, getIdTable(aDataTable.TableName, 0));
                    // Delete is shown only if one entry can go and minOccurs remains. Example:
                    // minOccurs 1 with 2 entries gives 1 >= 1, so it is shown; with 1 entry it is
                    // hidden.
                    if (mConfigDatas.getEntries(aDataTable.TableName).Count() - 1 >= minOccurs)
                    {// +1 : new entry
                        VisibiliteBoutonDelete = true;
                    }
                    else
                    {
                        VisibiliteBoutonDelete = false;
                    }
                }
                else
                {
                    VisibiliteBoutonDelete = false;
                }
            }
            else // at least one entry
            {
                // The same rule applies when a row is already selected.
                if (mConfigDatas.getEntries(aDataTable.TableName).Count() - 1 >= minOccurs)
                {// +1 : new entry
                    VisibiliteBoutonDelete = true;
                }
                else
                {
                    VisibiliteBoutonDelete = false;
                }
            }
            //maj des valeurs

            controlName = aDataTable.TableName + ":ComboBox";
            // The combo box exists only for tables built with a selector row.
            if (aControl.Controls.ContainsKey(controlName))
            {
                ComboBox comboBox = (ComboBox)aControl.Controls[controlName];

                // The items are rebuilt from the current entries at each refresh, so they follow
                // creations and deletions.
                comboBox.Items.Clear();
                comboBox.BeginUpdate();

                int i = 0;
                // Items are labeled by their position in getEntries, not by row index; getIdTable
                // and getIdComboBox convert between the two.
                foreach (DataRow entry in mConfigDatas.getEntries(aDataTable.TableName))
                {
                    comboBox.Items.Add("Entry " + i++);
                }
                // New Entry is offered when maxOccurs is -1 or fewer than maxOccurs entries exist.
                // Example: maxOccurs 3 with 2 entries adds it; with 3 it does not.
                if (maxOccurs == -1 || mConfigDatas.getEntries(aDataTable.TableName).Count() <= (maxOccurs - 1))
                {// -1 : new entry
                    comboBox.Items.Add(C_NEW_ENTRY_LABEL);
                }

                 

                 // Setting SelectedIndex raises SelectedValueChanged; the callers hold mUpdating,
                 // so comboBox_valueChanged returns early.
                 if (mConfigDatas.IdSelected(aDataTable.TableName) >= 0)
                {
                    // If the selected row is not among the entries, getIdComboBox returns -1 and
                    // the selection is cleared.
                    comboBox.SelectedIndex = getIdComboBox(aDataTable.TableName, mConfigDatas.IdSelected(aDataTable.TableName));
                }
                 else
                 {
                     // With nothing selected the box is left blank.
                     comboBox.Text = "";
                 }
                comboBox.EndUpdate();

                // Advances past the selector row, matching the row that buildGraphicTable reserved
                // for it.
                top += comboBox.Height;                
            }

            //Mettre a jour les champs
            foreach (DataColumn column in aDataTable.Columns)
            {
                //Affiche la checkbox ou la textbox suivant le format XML
                if (column.DataType == typeof(bool))
                {
                    // The Boolean column test and this name suffix must match buildGraphicTable,
                    // or ContainsKey fails and the field is never refreshed.
                    string specialType = "CheckBox";
                    controlName = aDataTable.TableName + ":" + column.ColumnName + ":" + specialType;
                    // Hidden columns got no control, so the name lookup skips them.
                    if (aControl.Controls.ContainsKey(controlName))
                    {
                        CheckBox aCheckbox = (CheckBox) aControl.Controls[controlName];
                        if (enableEntries)
                        {
                            aCheckbox.Checked = false;
                        }
                        else
                        {
                            // The stored value is converted to bool to set the box.
                            aCheckbox.Checked = Convert.ToBoolean(mConfigDatas.getData(aDataTable.TableName, column.ColumnName));
                        }
                        top += aCheckbox.Height;
                    }
                }
                else
                {
                    string specialType = "TextBox";
                    controlName = aDataTable.TableName + ":" + column.ColumnName + ":" + specialType;
                    if (aControl.Controls.ContainsKey(controlName))
                    {
                        TextBox aTextbox = (TextBox) aControl.Controls[controlName];
                        if (enableEntries)
                        {
                            aTextbox.Text = "";
                        }
                        else
                        {
                            // Convert.ToString turns a null value into an empty string.
                            aTextbox.Text = Convert.ToString(mConfigDatas.getData(aDataTable.TableName, column.ColumnName));
                        }
                        top += aTextbox.Height;
                    }
                }
            }

            //Suivant si la table et les parents sont trouvés et / ou présents dans un panel visible
            bool show = true;
            // A child table's panel is shown only if every parent has a selected entry and a
            // deployed panel.
            if (aDataTable.ParentRelations.Count > 0)
            {
                //Recherche des parents
                foreach (DataRelation relation in aDataTable.ParentRelations)
                {
                    //Si aucune entrée selectionnée => On ne l'affiche pas
                    if (getIdComboBox(relation.ParentTable.TableName, mConfigDatas.IdSelected(relation.ParentTable.TableName) ) == -1)
                    {
                        // Example: a parent whose selected row is not in its entries gives -1
                        // here, so this child stays collapsed.
                        show = false;
                    }

                    //Si pas de panel visible => On affiche pas non plus
                    if (!mTableVisibility[relation.ParentTable.TableName])
                    {
                        // A collapsed parent keeps all of its children collapsed; the recursion
                        // below carries this down the tree.
                        show = false;
                    }
                }
            }

                //Panel contant champs
                Size sizeField = new Size(C_WIDTH_TABLE_FIELD, C_HEIGTH_DEFAULT);
                // Same 20-pixel gap after the fields as in buildGraphicTable.
                top += sizeField.Height;

                //Traitement des tables enfants
                foreach (Control panelChild in aControl.Controls)
                {
                    // Only DeployPanel children are child tables; labels, fields and buttons are
                    // skipped here.
                    if (panelChild is DeployPanel)
                    {
                        string[] nameparts = panelChild.Name.Split(':');
                        string tableName = nameparts[nameparts.Count() - 2];

                        //Si la table est dans le joli XML, sinon c'est soit une table hidden, soit le botuon de save
                        if (mTableVisibility.ContainsKey(tableName))
                        {
                            DeployPanel childPanel = (DeployPanel) panelChild;
                            // Refreshes the child first, so its SizeCurrent below is up to date.
                            updateGraphicTable(mConfigDatas.Data.Tables[tableName], panelChild);
                            childPanel.Location = new Point(childPanel.Location.X, top);
                            // SizeCurrent is used for the height here, not Height.
                            top += childPanel.SizeCurrent.Height;
                            // A 5-pixel gap follows each child panel.
                            Size sizeSeparator = new Size(200, 5);
                            top += sizeSeparator.Height;
                        }
                    }
                }

                // The panel stays deployed only if it was already deployed and its parents allow
                // it; otherwise it is collapsed.
                if (aControl is DeployPanel)
                {
                    DeployPanel panel = (DeployPanel)aControl;
                    if (mTableVisibility[aDataTable.TableName])
                    {
                        panel.deployed = show; //le minipanel est visible selon l'état du parent
                    }
                    else
                    {
                        panel.deployed = false; //le minipanel est aussi caché
                    }
                    // Height becomes the walked total, including every child's current height.
                    panel.Height = top;
                }

            controlName = aDataTable.TableName + ":Button:delete";
            if (aControl.Controls.ContainsKey(controlName)) 
            {
                // The Delete button takes the visibility computed at the start of the method.
                Button button = (Button)aControl.Controls[controlName];
                // bouton delete fiche
                button.Visible = VisibiliteBoutonDelete;
            }

                // Returns the control it was given, now filled in.
                return aControl;
        }



        /// <summary>
        /// Looks up "table:Content:Panel" directly inside MainPanel and throws before changing
        /// anything if it is absent.
        /// </summary>
        private void setTableVisibility(string tableName, bool value)
        {
            //Accede au champs contenant les champs de la table courante
            string mainPanelName = tableName + ":Content:Panel";
            if (!MainPanel.Controls.ContainsKey(mainPanelName))
            {
                throw new Exception("Panel <" + mainPanelName + "> for table <" + tableName + "> doesn't exist in attribute MainPanel.Controls.");
            }
            Panel mainPanel = (Panel)MainPanel.Controls[mainPanelName];

            // Showing a table changes only that table; hiding it also hides every descendant.
            if (value)
            {
                //Si on rend visible la table
                mTableVisibility[tableName] = true;
            }
            else
            {
                // Si on cache la table on cache récursivement les fils
                mTableVisibility[tableName] = false;
                // Recursion hides child tables depth first; each level also calls updateInterface,
                // so a parent with one child triggers two refreshes.
                foreach (DataRelation relation in mConfigDatas.Data.Tables[tableName].ChildRelations)
                {
                    setTableVisibility(relation.ChildTable.TableName, false);
                }
            }

            updateInterface();
        }

        /// <summary>
        /// Converts a row index in the table's Rows into the position of that row in getEntries,
        /// which is also its combo box position.
        /// </summary>
        private int getIdComboBox(string tableName, int tableId)
        {
            DataRowCollection dataRow = mConfigDatas.Data.Tables[tableName].Rows;

            // An index outside the rows, including -1 for no selection, returns -1 at once.
            if (tableId < 0 || tableId >= dataRow.Count)
            {
                return -1;
            }

            // DataRow does not override Equals, so the loop below looks for the same row object.
            DataRow searchRow = dataRow[tableId];
            DataRow[] entries = mConfigDatas.getEntries(tableName);
            for (int i = 0; i < entries.Count(); i++)
            {
                // Example: Rows [r0, r1, r2] and entries [r1, r2] map row index 2 to position 1.
                if (searchRow.Equals(entries[i]))
                {
                    return i;
                }
            }

            //Si on ne trouve pas le tableId
            return -1;
        }

        /// <summary>
        /// Inverse of getIdComboBox: converts an entry position into the row's index in Rows.
        /// </summary>
        private int getIdTable(string tableName, int comboBoxId)
        {
            //On recupère toutes les entrées
            DataRow[] entries = mConfigDatas.getEntries(tableName);

            // The New Entry item sits right after the last entry, so its index gives -1 here.
            if (comboBoxId < 0 || comboBoxId >= entries.Count())
            {
                return -1;
            }
            // With the same example, position 0 gives r1, which the loop finds at row index 1.
            DataRow searchRow = entries[comboBoxId];

            int tableId = 0;

           
            foreach (DataRow row in mConfigDatas.Data.Tables[tableName].Rows)
            {
                if (searchRow.Equals(row))
                {
                    return tableId;
                }
                tableId++;
            }
           
            //Si on ne trouve pas le tableId
            return -1;
        }

        
        /// <summary>
        /// The tray icon is hidden before the thread exits, so the icon does not stay in the
        /// notification area.
        /// </summary>
        private void closeInterface()
        {
            m_Timer.Stop();
            notifyIcon1.Visible = false;
            Application.ExitThread();
        }
        /// <summary>
        /// Only hides the form; the tray icon and the polling go on.
        /// </summary>
        private void hideInterface()
        {
            this.Visible = false;
        }

        /// <summary>
        /// The state is read before stopping, since it decides whether the service is restarted
        /// after the write.
        /// </summary>
        private void saveConfig()
        {
            ServiceState stateBeforeSave = mService.getState();

            //stop the service only
            if (stateBeforeSave != ServiceState.STOPPED)
            {
                // The service is stopped unless it is already STOPPED, so a WAITING or ERROR
                // service is stopped too and is not restarted afterwards.
                mService.stopService(-1);
            }

            // A false result reports mConfigDatas.lastException, and the service stays stopped.
            if (mConfigDatas.writeXML(null))
            {
                string caption = "Save Success";
                string message;

                // Only a service that was RUNNING before the save is restarted, and the message
                // says so.
                if (stateBeforeSave == ServiceState.RUNNING)
                {
                    message = "The file has been save successfully.\nService will now restart...";
                }
                else
                {
                    message = "The file has been save successfully.";
                }

                MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                // The event names may have changed in the saved data, so the Send Event submenu is
                // rebuilt.
                updateEventList();

                if (stateBeforeSave == ServiceState.RUNNING)
                {
                    //cleaning service
                    if (mService.restartService(-1))
                    {
                        caption = "Restart success";
                        message = "Service successfully restarted.";
                    }
                    else
                    {
                        caption = "Restart failed";
                        message = "An error occurred when restarting service.";
                    }


                    MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
                // After a successful save the form goes back to the tray.
                hideInterface();
            }
            else
            {
                string caption = "Save Error";
                // The message states that the service is stopped, which follows from the stop
                // above.
                string message = "An error occured during save, service is stopped :\n" + mConfigDatas.lastException.Message;

                MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }

            // Refreshes the tray right away, without waiting for the next tick.
            updateNotifyIcon();
        }

        /// <summary>
        /// Writes one field of the selected row; true on success, false when setData returns a
        /// negative result.
        /// </summary>
        private bool changeFieldValue(string nameField, object newValue)
        {
            // The control name gives the table from part 0 and the column from part 1.
            string[] nameparts = nameField.Split(':');
            string tableName = nameparts[0];
            string columnName = nameparts[1];

            Console.WriteLine("Modify of Table <" + tableName + ">, Entry <" + mConfigDatas.IdSelected(tableName) + ">, Column <" + columnName + ">, Value <" + newValue.ToString() + ">");

            // The row written is the table's selected row.
            int result = mConfigDatas.setData(newValue, tableName, columnName, mConfigDatas.IdSelected(tableName));

            if (result < 0)
            {
                Console.WriteLine("Modify data of entry " + mConfigDatas.IdSelected(tableName) + " fail : " + result);
                return false;
            }
            else
            {
                // A non-negative result is stored as the table's selected row index.
                mConfigDatas.IdSelected(tableName, result);
                Console.WriteLine("Modify data of entry " + mConfigDatas.IdSelected(tableName) + " success : " + result);
                return true;
            }
            
        }

        #region Events listeners

        private void textBox_textChanged(object sender, EventArgs e)
        {
            // Ignores the TextChanged events raised by refreshes.
            if (mUpdating) return;
            TextBox t = (TextBox)sender;

            string[] nameparts = t.Name.Split(':');
            string tableName = nameparts[0];
            string columnName = nameparts[1];

            // A rejected value puts the stored value back into the box.
            if (!changeFieldValue(t.Name, t.Text))
            {
                t.Text = mConfigDatas.getData(tableName, columnName).ToString();
                return;
            }

            // The panel is refreshed under mUpdating so that its own writes do not come back into
            // this handler.
            if (mConfigDatas.Data.Tables.Contains(tableName))
            {
                mUpdating = true;
               updateGraphicTable(mConfigDatas.Data.Tables[tableName], t.Parent);
               mUpdating = false;
            }
            
        }

        private void checkBox_checkedChanged(object sender, EventArgs e)
        {
            // Ignores the CheckedChanged events raised by refreshes and by the reverse step below.
            if (mUpdating) return;
            CheckBox c = (CheckBox)sender;
            if (!changeFieldValue(c.Name, c.Checked))
            {
                // A rejected change puts the box back as it was.
                mUpdating = true;
                c.Checked = !c.Checked;
                mUpdating = false;
            }
        }

        /// <summary>
        /// Table name from part 0 of the sender's name, passed to setTableVisibility with the box's
        /// checked state.
        /// </summary>
        private void checkBoxTable_checkedChanged(object sender, EventArgs e)
        {
            if (mUpdating) return;
            CheckBox c = (CheckBox)sender;

            string[] nameparts = c.Name.Split(':');
            string tableName = nameparts[0];

            setTableVisibility(tableName, c.Checked);
        }

        //Event change selected in Combobox
        private void comboBox_valueChanged(object sender, EventArgs e)
        {
            // Ignores the selection changes made by updateGraphicTable.
            if (mUpdating) return;
            ComboBox c = (ComboBox)sender;

            string[] nameparts = c.Name.Split(':');
            string tableName = nameparts[0];

            // Choosing New Entry creates a row; any other item selects the row behind that combo
            // box position.
            if ((string)c.SelectedItem == C_NEW_ENTRY_LABEL)
            {
                Console.WriteLine("Table <{0}> : Try to create new row", tableName);
                //Récupération de la table
                DataTable currentTable = mConfigDatas.Data.Tables[tableName];

                //Si il a des tables parentes
                if (currentTable.ParentRelations.Count > 0)
                {
                    //Tables parents
                    DataTable parentTable;
                    int parentID;
                    // Every parent table must have a selected row, or the handler throws before
                    // createRow is called.
                    foreach (DataRelation relationParent in currentTable.ParentRelations)
                    {
                        parentTable = relationParent.ParentTable;
                        parentID = mConfigDatas.IdSelected(parentTable.TableName);

                        if (parentID == -1)
                        {
                            throw new Exception("Tentative d'ajout d'un entrée dont l'entrée parente n'existe pas");
                        }
                    }
                }

                try
                {
                    // A negative id means creation failed; otherwise the new row becomes the
                    // selection.
                    int newId = mConfigDatas.createRow(tableName);
                    if (newId < 0)
                    {
                        string caption = "Creation Abort";
                        string message = "The creating of the new entry has failed.";
                        MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    else
                    {
                        Console.WriteLine("Creation success. NewId = {0}", newId);
                        mConfigDatas.IdSelected(tableName, newId);
                    }
                }
                catch (LimitOccurenceException ex)
                {
                    // Occurrence limits are reported with the exception's own caption and message.
                    string caption = ex.caption;
                    string message = ex.Message;

                    MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

            }
            else
            {
                //refresh IdSelected on selected combobox entry
                mConfigDatas.IdSelected(tableName, getIdTable(tableName, c.SelectedIndex)) ;
            }

            // Refreshes the panel so the combo box shows the new or the chosen entry and the
            // fields show its values.
            if (mConfigDatas.Data.Tables.Contains(tableName))
            {
                mUpdating = true;
                updateGraphicTable(mConfigDatas.Data.Tables[tableName], c.Parent);
                mUpdating = false;
            }
            // Moves keyboard focus from the combo box to MainPanel.
            MainPanel.Focus();
        }

        //Event clic du bouton de suppression
        private void button_delete_clicked(object sender, EventArgs e)
        {
            // The Delete button and the combo box are siblings in the same DeployPanel, found
            // through the button's name prefix.
            if (mUpdating) return;
            Button b = (Button)sender;

            string[] nameparts = b.Name.Split(':');
            string tableName = nameparts[0];

            //note: le namespace doit être constant
            string comboboxName = tableName + ":ComboBox";
            Control parent = b.Parent ;
            if (!parent.Controls.ContainsKey(comboboxName))
            {
                throw new Exception("ComboBox <" + comboboxName + "> don't exist.");
            }
            ComboBox comboBox = (ComboBox)parent.Controls[comboboxName];
            
        
           

                // The row index of the selected entry is computed before the deletion, so it still
                // points at the chosen row.
                try
                {
                   //retrieve the good index to delete in XML... boring implementation here
                    int result = mConfigDatas.deleteRow(tableName, getIdTable(tableName, comboBox.SelectedIndex));
                    // Any result above -2, -1 included, counts as a success; the entry before the
                    // deleted one becomes the selection.
                    if (result > -2)
                    {
                        //valid
                        mConfigDatas.IdSelected(tableName, getIdTable(tableName, comboBox.SelectedIndex - 1));
                    }
                    else
                    {
                        // A result of -2 or lower shows a notice and changes no selection.
                        string caption = "Suppression failed";
                        string message = "Entry cannot be delete.";

                        MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    }
                }
                catch (LimitOccurenceException ex)
                {
                    string caption = ex.caption;
                    string message = ex.Message;

                    MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }



            // Example: entries [a, b, c] with b deleted leave [a, c], and position 0 selects a.
            // Deleting the first entry gives -1, and the refresh then selects the first remaining
            // entry.
            if (mConfigDatas.Data.Tables.Contains(tableName))
            {
                mUpdating = true;
                updateGraphicTable(mConfigDatas.Data.Tables[tableName], b.Parent);
                mUpdating = false;
            }
            MainPanel.Focus();
        }

        #endregion

        #region Toolbar Event buttons

        private void startServiceToolStripMenuItem_Click(object sender, EventArgs e)
        {
            bool procedure = true;
            // The existence check appends ".xml" to ConfigDir plus ConfigFileName.
            string configFile= mService.ServiceInfos.ConfigDir + mService.ServiceInfos.ConfigFileName + ".xml";
            // A missing file only asks for confirmation; answering Yes still starts the service.
            if (!File.Exists(configFile))
            {
                string message = "Config File XML <" + configFile + "> don't exist.\nIt is unsafe to launch service without valid configuration.\nAre you sure you want to launch the service <" + mService.ServiceInfos.ServiceName + "> ?";
                string caption = "No XML Config File found";
                DialogResult result;

                result = MessageBox.Show(message, caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (result == System.Windows.Forms.DialogResult.No)
                {
                    procedure = false;
                }
            }

            if (procedure)
            {
                // A failure suggests missing administrative rights; the tray is refreshed in both
                // cases.
                if (!mService.startService(-1))
                {
                    string caption = "Fail to start Service";
                    string message = "An error occurred while attempting to start service <" + mService.ServiceInfos.ServiceName + ">.\nDid you launch Configurator with administrative rights ?";
                    MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
                updateNotifyIcon();
            }
        }

        private void stopServiceToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Same pattern as start: report a failure, then refresh the tray.
            if (!mService.stopService(-1))
            {
                string caption = "Fail to stop Service";
                string message = "An error occurred while attempting to stop service <" + mService.ServiceInfos.ServiceName + ">.\nDid you launch Configurator with administrative rights ?";
                MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            updateNotifyIcon();
        }

        /// <summary>
        /// Same state-to-text mapping as updateNotifyIcon, shown in a dialog without changing the
        /// tray.
        /// </summary>
        private void showStatusToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ServiceState state = mService.getState();
            string strState;
            switch (state)
            {
                case ServiceState.WAITING:
                    strState = "WAITING";
                    break;

                case ServiceState.RUNNING:
                    strState = "RUNNING";
                    break;

                case ServiceState.STOPPED:
                    strState = "STOPPED";
                    break;

                case ServiceState.ERROR:
                    strState = "ERROR";
                    break;

                // UNINSTALLED also falls into this default, so it shows as UNKNOW here.
                case ServiceState.UNKNOW:
                default:
                    strState = "UNKNOW";
                    break;
            }
            string caption = "Service Status";
            string message = "Current status of service <" + mService.ServiceInfos.ServiceName + "> : " + strState;
            MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }
        /// <summary>
        /// Reloads the XML and refreshes every panel before the hidden form is shown again.
        /// </summary>
        private void editToolStripMenuItem_Click(object sender, EventArgs e)
        {
            //reloading file to confirm datas
            mConfigDatas.reloadXML();
            // The refresh runs before the form is shown, so the form appears already filled.
            updateInterface();

            this.Visible = true;
            Show();
            this.Focus();
        }
        private void closeWithoutSaveToolStripMenuItem_Click(object sender, EventArgs e)
        {
            closeInterface();
        }

        private void viewHelpToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // French cultures get the FR guide; every other language gets EN.
            string lang = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;

            String helpFile = "OBNODEX_Security_Center_Service_1_0_Deployment_and_configuration_guide_" + ((lang == "fr") ? "FR" : "EN") + ".pdf";

            // Without HelpDir a warning is shown and nothing is opened.
            if (mService.ServiceInfos.HelpDir != null)
            {
                //default language is shipped in English
               
                String helpFullName = mService.ServiceInfos.HelpDir + helpFile;
                try
                {
                    // Process.Start on a document path opens it with its associated program; any
                    // failure is shown with the full path.
                    Process.Start(helpFullName);
                }
                catch (Exception ex)
                {
                    string caption = "Error while loading file";
                    string message = ex.Message + " :\n" + helpFullName;

                    MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            else
            {
                string caption = "Install path not found";
                string message = "The path to help isn't defined !\n Help files cannot be loaded...";

                MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void showLogsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            String logFolder = mService.ServiceInfos.LogDir;
            try
            {
                // The using block disposes only the Process object once the folder is opened; a
                // failure shows the path that was tried.
                using (Process fileopener = new Process())
                {
                    fileopener.StartInfo.FileName = logFolder;
                    fileopener.Start();
                }
            }
            catch (Exception)
            {
                string caption = "Failed to open Log Folder";
                string message = "An error occured when trying to open log folder\nPlease check path " + logFolder;

                MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            
        }

        private void aboutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The version shown is the running assembly's version, next to the service's version
            // and paths from ServiceInfos.
            Assembly myAssembly = Assembly.GetExecutingAssembly();
            AssemblyName myAssemblyName = myAssembly.GetName();

            Version version = myAssemblyName.Version;
            string caption = "About";
            string message = myAssemblyName.Name + " (" + version.ToString() + ")\n" +
                " Service: " + mService.ServiceInfos.ServiceName + " (" + mService.ServiceInfos.ExeVersion + ")\n" +
                " ImagePath: " + mService.ServiceInfos.ExeDir + mService.ServiceInfos.ExeFileName + "\n" +
                " Help Dir Path: " + mService.ServiceInfos.HelpDir + "\n" +
                " Log Dir Path: " + mService.ServiceInfos.LogDir;

            MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }
        /// <summary>
        /// Button in PanelHeader; same path as any other save.
        /// </summary>
        private void buttonSave_Click(object sender, EventArgs e)
        {
            saveConfig();
        }
        #endregion

        #endregion

        

        /// <summary>
        /// Every close request is cancelled and turned into a hide, so only the Exit menu item ends
        /// the application.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            hideInterface();
            e.Cancel = true;
        }

        private void notifyIcon1_MouseDoubleClick(object sender, MouseEventArgs e)
        {
        }




    }
}
