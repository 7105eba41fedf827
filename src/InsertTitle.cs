/*
 * Adds or refreshes a title block in each paper layout of the drawings in a folder, run as an
 * AutoCAD command. Xen_InsertTitle asks, in order, for a folder, a source drawing, a block in that
 * drawing and, through EditTitleBlockForm, a value for each attribute tag plus optional numeric
 * counters. ParseAttributes turns that text into a map from tag to format string and a set of
 * counter start values. Each other .dwg in the folder is opened as a side database, in file-name
 * order. If a drawing lacks the block, the definition is cloned in and a reference is placed in
 * each paper layout; otherwise its existing references get their attributes rewritten. Every
 * counter goes up by one after each layout, so numbering runs on across files, and each file is
 * saved back in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Text.RegularExpressions;


using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.ApplicationServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;


namespace DorleNo
{
    /// <summary>
    /// Runs EditTitleBlockForm as an AutoCAD modal dialog and hands back its text.
    /// </summary>
    public   class EditTitleBlockDialog
    {
        /// <summary>
        /// Returns the form's combined attribute and counter text when the form closes with OK, or
        /// null otherwise; ListBlockAttributes passes the result on, and the command stops on null.
        /// </summary>
        public static string Show(List<string> items)
        {
            using (var myForm = new EditTitleBlockForm(items))
            {
                // A null owner is passed to ShowModalDialog, which returns once btnOK_Click sets
                // DialogResult or the form is closed.
                var result = Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(null, myForm, false);
                if (result == DialogResult.OK)
                {
                    return myForm.GetText();
                }
                else
                    return null;
            }
        }

      
    }

    /// <summary>
    /// Editing form with a text box and a counter list. The text box holds one line per attribute:
    /// a prompt comment, the tag, then the value the user types. Values can use the counters as
    /// {0}, {1} and so on.
    /// </summary>
    public  class EditTitleBlockForm : Form
    {
        private System.Windows.Forms.TextBox textBox;
        private System.Windows.Forms.ListBox listCounters;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button btnAddNumericCounter;
        private System.Windows.Forms.Button btnOK;
        /// <summary>
        /// Index given to the next counter added; counters are numbered 0, 1, 2 in the order they
        /// are added, and ParseAttributes relies on that order.
        /// </summary>
        int countCounters = 0;

        public EditTitleBlockForm(List<string> items)
        {
            InitializeComponent();
            countCounters = 0;
            SetItems(items);

        }

        public void SetItems(List<string> items)
        {
            // Each item lands on its own line so the user can type the value after the tag on that
            // same line.
            foreach (var it in items)
                textBox.AppendText(string.Format("{0} \r\n", it));

           

        }


        public string GetText()
        {
            // The prompt comments are removed and trailing blank lines trimmed, then '!' is
            // appended as the separator that ParseAttributes finds with LastIndexOf. The counter
            // lines after it are validated whole numbers, so they never hold another '!'.
            string text = RemoveComments(textBox.Text.TrimEnd()) + "!";

            // Each counter is written as 'index:start', e.g. '0:1', one per line.
            foreach (var item in listCounters.Items)
              text += string.Format("{0} \r\n", item.ToString());

           

            // Drops the final ' \r\n', so with no counters the text ends in '!'.
            return text.TrimEnd();
        }

        string RemoveComments(string inputtext)
        {
            var blockComments = @"/\*(.*?)\*/";
            var lineComments = @"//(.*?)\r?\n";
            // Regular and verbatim string literals are matched only so that the replacement can
            // return them unchanged.
            var strings = @"""((\\[^\n]|[^""\n])*)""";
            var verbatimStrings = @"@(""[^""]*"")+";

            return Regex.Replace(inputtext, blockComments + "|" + lineComments + "|" + strings + "|" + verbatimStrings,
                me => { if (me.Value.StartsWith("/*") || me.Value.StartsWith("//")) return me.Value.StartsWith("//") ? "\r\n" : "";  return me.Value; },
                RegexOptions.Singleline);
        }



        #region Windows Form Designer generated code
        private void InitializeComponent()
        {
            this.btnOK = new System.Windows.Forms.Button();
            this.textBox = new System.Windows.Forms.TextBox();
            this.listCounters = new System.Windows.Forms.ListBox();
            this.label1 = new System.Windows.Forms.Label();
            this.btnAddNumericCounter = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // btnOK
            // 
            this.btnOK.Location = new System.Drawing.Point(1542, 763);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(193, 50);
            this.btnOK.TabIndex = 1;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // textBox
            // 
            this.textBox.Font = new System.Drawing.Font("Courier New", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.textBox.Location = new System.Drawing.Point(12, 12);
            this.textBox.Multiline = true;
            this.textBox.Name = "textBox";
            this.textBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.textBox.Size = new System.Drawing.Size(1723, 554);
            this.textBox.TabIndex = 2;
            // 
            // listCounters
            // 
            this.listCounters.FormattingEnabled = true;
            this.listCounters.ItemHeight = 29;
            this.listCounters.Location = new System.Drawing.Point(12, 635);
            this.listCounters.Name = "listCounters";
            this.listCounters.ScrollAlwaysVisible = true;
            this.listCounters.Size = new System.Drawing.Size(497, 178);
            this.listCounters.TabIndex = 3;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 596);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(110, 29);
            this.label1.TabIndex = 4;
            this.label1.Text = "Counters";
            // 
            // btnAddNumericCounter
            // 
            this.btnAddNumericCounter.Location = new System.Drawing.Point(515, 761);
            this.btnAddNumericCounter.Name = "btnAddNumericCounter";
            this.btnAddNumericCounter.Size = new System.Drawing.Size(347, 52);
            this.btnAddNumericCounter.TabIndex = 5;
            this.btnAddNumericCounter.Text = "Add Numeric Counter";
            this.btnAddNumericCounter.UseVisualStyleBackColor = true;
            this.btnAddNumericCounter.Click += new System.EventHandler(this.btnAddNumericCounter_Click);
            // 
            // EditTitleBlockForm
            // 
            this.ClientSize = new System.Drawing.Size(1747, 828);
            this.Controls.Add(this.btnAddNumericCounter);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.listCounters);
            this.Controls.Add(this.textBox);
            this.Controls.Add(this.btnOK);
            this.Name = "EditTitleBlockForm";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        private void btnAddNumericCounter_Click(object sender, EventArgs e)
        {
            var startCounter = "1";
            // startCounter is passed by ref with '1' as its preset, and its value is read back
            // afterwards.
            SimpleDlg.ShowInputBoxDialog("Counter Start Value", "Counter Start Value", ref startCounter);
            // ParseAttributes reads the start with Int32.Parse, so a value that is no whole number
            // is refused here, before it can end the command.
            if (!Int32.TryParse(startCounter, out _))
            {
                Application.ShowAlertDialog("Counter start value must be a whole number!");
                return;
            }
            // countCounters advances only for accepted values, so indexes stay without gaps: the
            // third counter added is '2:start'.
            listCounters.Items.Add(string.Format("{0}:{1}", countCounters++, startCounter));

        }



        /// <summary>
        /// Keeps the form open while any line uses a placeholder index beyond the defined counters.
        /// Otherwise string.Format would throw a FormatException during the run, which the
        /// KeyNotFoundException handlers do not catch.
        /// </summary>
        void btnOK_Click(object sender, EventArgs e)
        {

            // -1 means no placeholder has been seen.
            int maxReqCounter = -1;

            string[] lineterminator = new string[] { "\r\n" };

            string instext = RemoveComments(textBox.Text);

            // After comment removal the lines read ' TAG value'; the split drops empty lines.
            string[] lines = instext.Split(lineterminator, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < lines.Length; i++)
            {
                // The line still starts with the space left after the prompt comment, so isp is 0
                // and the tag is scanned together with the value. A line with no space at all
                // gives isp -1 and is scanned whole.
                int isp = lines[i].IndexOf(' ');
                string text = lines[i].Substring(isp + 1).Trim();

                var max = GetMaxReqCounter(text, 0);
                // This output goes to the process console, not to the AutoCAD command line.
                Console.WriteLine(string.Format("{0}:: {1}", text, max));
                maxReqCounter = Math.Max(maxReqCounter, max);

            }
            // Counters are indexed from 0, so nc is the highest usable index, or -1 when there are
            // none. Example: two counters give nc 1, and a value using {2} is refused.
            int nc = listCounters.Items.Count - 1;
            if (maxReqCounter > nc)
            {
                Application.ShowAlertDialog(
                   string.Format("maxReqCounter= {0}\nnc= {1}\nUsing counters whhich are not defined!", maxReqCounter, nc));
            }
            else
            {
                // Setting DialogResult closes the modal form, and Show then returns GetText().
                this.DialogResult = DialogResult.OK;
            }




        }

        /// <summary>
        /// Returns the highest placeholder index in s, or -1 when there is no '{' before its last
        /// character. Only the one character after each '{' is read, so "Sheet {0} of {1}" gives 1.
        /// </summary>
        int GetMaxReqCounter(string s, int sidx)
        {
            // The search resumes just after the brace found, so each '{' is visited by one level
            // of recursion.
            var braceIndex = s.IndexOf('{', sidx);
            if (braceIndex == -1 || braceIndex == s.Length - 1)
                return -1;
            braceIndex++;
            // GetNumericValue returns a double; adding 0.5 before the cast rounds it to the digit,
            // e.g. '3' gives 3.
            int n = (int)(char.GetNumericValue(s[braceIndex]) + 0.5);
            return Math.Max(n, GetMaxReqCounter(s, braceIndex));

        }


    }

  
    /// <summary>
    /// Holds the XEN_INSERTTITLE command and the state its steps share. The dialogs and
    /// ParseAttributes set the fields in order, and file processing then reads them.
    /// </summary>
    public class InsertTitle
    {

        #region private members
        /// <summary>
        /// Folder whose drawings are processed, kept with a trailing separator.
        /// </summary>
        string path;
        /// <summary>
        /// Full path of the drawing that holds the block definition; this file is itself skipped
        /// during processing.
        /// </summary>
        string fBlockDef;
        string blockName;
        /// <summary>
        /// Current counter values as boxed ints, passed directly as the argument array of
        /// string.Format, so {0} reads the first counter; IncCounters advances them after each
        /// layout.
        /// </summary>
        object[] numericCounters;
        /// <summary>
        /// Paper layouts handled in this run, reported at the end.
        /// </summary>
        int countLayouts = 0;
        /// <summary>
        /// Maps each upper-cased attribute tag to the format string for its new text.
        /// </summary>
        Dictionary<string, string> attributesDictionary = new Dictionary<string, string>();
        #endregion


        /// <summary>
        /// Registers the command name with AutoCAD.
        /// </summary>
        [CommandMethod("XEN_INSERTTITLE")]
        public void Xen_InsertTitle()
        {

            var ed = Application.DocumentManager.MdiActiveDocument.Editor;
            // AutoCAD keeps one instance of this class per document, so state from a previous run
            // is cleared here. fBlockDef is kept so the folder dialog starts in the last source
            // drawing's folder; SelectDwgFileWithBlockDef sets it anew.
            countLayouts = 0;
            attributesDictionary.Clear();

            path = null;
            blockName = null;
            numericCounters = null;

            #region Select File Path

           using (System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog())
            {
                dlg.Description = "Select Folder With Files To Insert/Update Title Block";
                dlg.ShowNewFolderButton = false;
               

             

                // Starts in the source drawing's folder from the last run.
                dlg.SelectedPath = System.IO.Path.GetDirectoryName(fBlockDef);
                if (dlg.ShowDialog()==DialogResult.OK)
                {
                    path = dlg.SelectedPath;

                }
                else
                    return;

            }

            if (path == null)
                return;

            // The folder is also used as the starting folder of the file dialog.
            path = PathAddBackslash(path);
            #endregion 

 
            fBlockDef = SelectDwgFileWithBlockDef();

            if (fBlockDef == null)
                return;

            ed.WriteMessage(string.Format("\nSelected File: {0}\n", fBlockDef));

            blockName = SelectBlock();
            if (blockName == null)
                return;


            ed.WriteMessage(string.Format("Selected Block: {0}\n", blockName));

            string textdefatt = ListBlockAttributes();

            if (textdefatt == null)
                return;

            ParseAttributes(textdefatt);

            Database blkDb = new Database(false, true);
            // The source drawing is read into a side database, not opened in the editor; the block
            // is cloned from it for each target.
            blkDb.ReadDwgFile(fBlockDef, FileOpenMode.OpenForReadAndAllShare, true, "");
            
            using (var transobj = blkDb.TransactionManager.StartTransaction())
            {
                try
                {

                    BlockTable bt = (BlockTable)transobj.GetObject(blkDb.BlockTableId,
                                          OpenMode.ForRead);

                    // blockName was picked from this file's block table, so the lookup finds it.
                    ObjectId blkRecId = bt[blockName];

                    // Taken once from the source, so every inserted reference gets the same
                    // position.
                    Point3d insertionPoint = GetInsertionPoint(blkDb, transobj);

                    ObjectIdCollection acObjIdColl = new ObjectIdCollection();
                    acObjIdColl.Add(blkRecId);


                    DirectoryInfo dirInfo = new DirectoryInfo(path);
                    // Only the top level of the folder is searched.
                    FileInfo[] InputFiles = dirInfo.GetFiles("*.dwg");


                  // Create a list of the file info objects:
                    IList<FileInfo> fileList = GetOrderedFiles(InputFiles);

                    foreach (var file in fileList)
                    {
                     
                        // The source drawing is skipped only when its path matches exactly;
                        // string.Compare here is case-sensitive.
                        if (string.Compare(fBlockDef, file.FullName) == 0)
                        {
                            continue;
                        }
                        ed.WriteMessage(string.Format("\n{0}", file.FullName));
                        // Lets AutoCAD repaint and show the progress message while the loop runs.
                        System.Windows.Forms.Application.DoEvents();
                        using (Database destDb = new Database(false, true))
                        {
                            destDb.ReadDwgFile(file.FullName,
                             FileOpenMode.OpenForReadAndAllShare, false, null);
                            using (Transaction otr = destDb.TransactionManager.StartTransaction())
                            {
                                BlockTable btOutput = otr.GetObject(destDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                            
                                // A drawing without the definition gets it plus a new reference in
                                // each paper layout. A drawing that has it only gets its existing
                                // references updated, and no reference is added.
                                if (!btOutput.Has(blockName))
                                {
                                    IdMapping mapping = new IdMapping();
                                    // Replace overwrites a record of the same name; the mapping
                                    // gives the id of the copy in destDb.
                                    blkDb.WblockCloneObjects(acObjIdColl,
                                                    destDb.BlockTableId,
                                                    mapping,
                                                    DuplicateRecordCloning.Replace, false);
                                    ObjectId resultObjId = mapping[blkRecId].Value;
                                   
                                    InsertRefInLayouts(resultObjId, otr, destDb, insertionPoint);

                                }
                                else
                                {

                                    UpdateRefInLayouts(otr, destDb);
                                }


                                // Committed before SaveAs so the changes are in the database that
                                // gets written.
                                otr.Commit();
                            }
                            // Written over the file it was read from, in the current DWG format.
                            destDb.SaveAs(file.FullName, DwgVersion.Current);
                        }
                    }
                    ed.WriteMessage(string.Format("\nProcessed {0} layouts.\n", countLayouts));

                }
                catch (System.Exception ex)
                {
                    // Any failure skips the remaining files; files already saved keep their
                    // changes.
                    ed.WriteMessage("\n" + ex.ToString());

                }
                transobj.Commit();

            }
            blkDb.Dispose();

        }
        /// <summary>
        /// Adds one reference to blkRecId in each paper layout of acCurDb and fills its
        /// non-constant attributes from attributesDictionary. The counters advance after each
        /// layout, so each layout gets the next number.
        /// </summary>
        private void InsertRefInLayouts(ObjectId blkRecId, Transaction acTrans, Database acCurDb, Point3d insPoint)
        {

            var ed = Application.DocumentManager.MdiActiveDocument.Editor;

            if (blkRecId != ObjectId.Null)
            {
                BlockTableRecord acBlkTblRec = acTrans.GetObject
                      (blkRecId, OpenMode.ForRead)
                      as BlockTableRecord;
                // Insert the block into every paper layout
                DBDictionary lays = acTrans.GetObject(acCurDb.LayoutDictionaryId,OpenMode.ForRead) as DBDictionary;

                foreach (DBDictionaryEntry item in lays)
                {
                    // The model space layout is skipped; only paper layouts get a title block.
                    if (item.Key == "Model")
                        continue;

                    Layout lay = (Layout)acTrans.GetObject(item.Value,OpenMode.ForRead);
                    BlockTableRecord layRec = acTrans.GetObject(lay.BlockTableRecordId, OpenMode.ForWrite) as BlockTableRecord;
                    ed.WriteMessage(", " + lay.LayoutName);
                    System.Windows.Forms.Application.DoEvents();

                    using (BlockReference acBlkRef = new BlockReference(insPoint, blkRecId))
                    {
                        // Add the block to the layout

                        layRec.AppendEntity(acBlkRef);
                        // The reference must be in the database before attribute references can be
                        // attached to it.
                        acTrans.AddNewlyCreatedDBObject(acBlkRef, true);


                        // Verify block table record has attribute definitions associated with it
                        if (acBlkTblRec.HasAttributeDefinitions)
                        {
                            // Add attributes from the block table record
                            foreach (ObjectId acObjId in acBlkTblRec)
                            {
                                DBObject acObj = acTrans.GetObject(acObjId,
                                OpenMode.ForRead);

                                if (acObj is AttributeDefinition)
                                {
                                    AttributeDefinition acAtt = acObj as AttributeDefinition;

                                    // Constant attributes live only in the definition and get no
                                    // attribute reference.
                                    if (!acAtt.Constant)
                                    {
                                        using (AttributeReference acAttRef = new AttributeReference())
                                        {


                                            // Copies text, style and default value from the
                                            // definition, transformed by the reference's
                                            // placement.
                                            acAttRef.SetAttributeFromBlock(
                                                acAtt, acBlkRef.BlockTransform);

                                            acAttRef.Position = acAtt.Position.TransformBy(
                                                acBlkRef.BlockTransform);



                                            // Set the alignment of the AttributeReference
                                            acAttRef.AdjustAlignment(acCurDb);



                                            acBlkRef.AttributeCollection.AppendAttribute(acAttRef);
                                            try
                                            {

                                                // ParseAttributes stores tags upper-cased, so the
                                                // lookup ignores case. A tag left blank in the
                                                // dialog is not in the dictionary; the
                                                // KeyNotFoundException is swallowed and the default
                                                // text stays.
                                                var f = attributesDictionary[acAtt.Tag.ToUpper()];
                                                // Example: value 'Sheet {0}' with counter '0:1'
                                                // gives 'Sheet 1' in the first layout and 'Sheet 2'
                                                // in the next.
                                                acAttRef.TextString = string.Format(f, numericCounters);

                                            }
                                            catch (KeyNotFoundException)
                                            {
                                            }

                                            acTrans.AddNewlyCreatedDBObject(acAttRef, true);

                                        }

                                    }
                                }
                            }


                        }

                    }
                    // Called once per paper layout, after the reference is filled.
                    IncCounters();
                }
            }
        }

        /// <summary>
        /// Rewrites the attributes of existing references to blockName in each paper layout of
        /// acCurDb; tags with no entry keep their text. Counters still advance once per layout even
        /// where no reference is found, so numbers follow layout order.
        /// </summary>
        void UpdateRefInLayouts(Transaction acTrans, Database acCurDb)
        {
            var ed = Application.DocumentManager.MdiActiveDocument.Editor;


            DBDictionary lays = acTrans.GetObject(acCurDb.LayoutDictionaryId, 
                OpenMode.ForRead)  as DBDictionary;

            foreach (DBDictionaryEntry item in lays)
            {
                if (item.Key == "Model")
                    continue;

                Layout lay = (Layout)acTrans.GetObject(item.Value, OpenMode.ForRead);
                BlockTableRecord layRec = acTrans.GetObject(
                    lay.BlockTableRecordId, 
                    OpenMode.ForWrite) as BlockTableRecord;
                ed.WriteMessage(", " + lay.LayoutName);
                System.Windows.Forms.Application.DoEvents();

                foreach (ObjectId id in layRec)
                {
                    Entity ent = acTrans.GetObject(id, OpenMode.ForRead) as Entity;

                    if (ent is BlockReference)
                    {
                        BlockReference blkRef = ent as BlockReference;


                        if (blkRef != null)
                        {

                            var blkRec = (BlockTableRecord)acTrans.GetObject(blkRef.BlockTableRecord, OpenMode.ForRead);
                            // Matched by the definition's name, ignoring case.
                            if (blkRec.Name.ToUpper() == blockName.ToUpper())
                            {
                                foreach (ObjectId atrid in blkRef.AttributeCollection)
                                {
                                    DBObject atobj = acTrans.GetObject(atrid,
                                         OpenMode.ForRead);
                                    AttributeReference attr = atobj as AttributeReference;
                                    if (attr != null)
                                    {
                                        try
                                        {
                                            var f = attributesDictionary[attr.Tag.ToUpper()];
                                            // The attribute was opened for read above; write
                                            // access is taken only for the one that changes.
                                            attr.UpgradeOpen();
                                            attr.TextString = string.Format(f, numericCounters);
                                            attr.DowngradeOpen();
                                        }
                                        catch (KeyNotFoundException)
                                        {

                                        }
                                    }

                                }
                            }

                        }
                    }


                }
                IncCounters();
            }
        }


        #region Retrieval from dwg

        /// <summary>
        /// Returns the position of the first reference to blockName found in the source's paper
        /// layouts, in layout dictionary order, or the origin when there is none.
        /// </summary>
        Point3d GetInsertionPoint(Database db, Transaction tr)
        {

            Point3d pt = new Point3d(0, 0, 0);



            DBDictionary lays = tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead) as DBDictionary;

            foreach (DBDictionaryEntry item in lays)
            {
                if (item.Key == "Model")
                    continue;

                Layout lay = (Layout)tr.GetObject(item.Value, OpenMode.ForRead);
                BlockTableRecord layRec = tr.GetObject(lay.BlockTableRecordId, OpenMode.ForRead) as BlockTableRecord;

                bool found = false;
                foreach (ObjectId oid in layRec)
                {
                    // Checks the DXF class name from the id first, so only block references are
                    // opened.
                    if (oid.ObjectClass.DxfName == "INSERT")
                    {
                        BlockReference bref = (BlockReference)tr.GetObject(oid, OpenMode.ForRead);
                        if (bref.Name.Equals(blockName, StringComparison.CurrentCultureIgnoreCase))
                        {
                            pt = bref.Position;
                            found = true;
                            break;
                        }
                    }

                }
                // Only the first match counts.
                if (found)
                    break;
            }
            return pt;
        }

        /// <summary>
        /// Splits the dialog text at its last '!' into attribute lines and counter lines. Each
        /// attribute line is 'TAG value'; a blank value leaves the tag out, and the value '!-'
        /// stores an empty text that clears the attribute. Counter lines 'index:start' fill
        /// numericCounters by position.
        /// </summary>
        void ParseAttributes(string textdefatt)
        {
            string outputtext = textdefatt;
            string counters = null;
            var exclamationIndex = textdefatt.LastIndexOf('!');
            // Index 0 means there is no attribute text at all; the text is then not split and
            // numericCounters stays null, which IncCounters allows.
            if (exclamationIndex > 0)
            {
                outputtext = Left(textdefatt, exclamationIndex);
                counters = textdefatt.Substring(exclamationIndex + 1);
            }

            string[] lineterminator = new string[] { "\r\n" };

            string[] textdefatts = outputtext.Split(lineterminator, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < textdefatts.Length; i++)
            {
                // Trim first: the removed prompt comment leaves a leading space that would
                // otherwise be taken as the tag/value separator. The space added back ends a tag
                // whose value is blank, so its text is "".
                textdefatts[i] = textdefatts[i].Trim() + " ";
                int isp = textdefatts[i].IndexOf(' ');
                // isp is never -1 here because of the appended space, so Left takes the tag before
                // it.
                string tag = Left(textdefatts[i], isp).Trim();
                string text = textdefatts[i].Substring(isp + 1).Trim();

                if (text != "")
                {
                    if (text == "!-")
                        text = "";
                    try
                    {
                        // For a duplicate tag the first value is kept; Add throws and the
                        // exception is ignored.
                        attributesDictionary.Add(tag.ToUpper(), text);
                    }
                    catch (ArgumentException)
                    {


                    }
                }

            }



            string[] textcounters = null;
            if (counters != null)
            {
                textcounters = counters.Split(lineterminator, StringSplitOptions.RemoveEmptyEntries);
                // One slot per counter line, in line order, which matches the indexes the form
                // assigns.
                numericCounters = new Object[textcounters.Length];
            }
            for (int i = 0; textcounters != null && i < textcounters.Length; i++)
            {
                if (textcounters[i].Trim() != "")
                {
                    var start = textcounters[i].Split(':');
                    // Int32.Parse accepts the trailing space GetText leaves after each counter,
                    // e.g. '0:1 ' gives 1.
                    numericCounters[i] = Int32.Parse(start[1]);
                }
            }
        }

        /// <summary>
        /// Asks for the source drawing in AutoCAD's file dialog, starting in the chosen folder;
        /// returns its full path, or null when cancelled.
        /// </summary>
        string SelectDwgFileWithBlockDef()
        {
            Autodesk.AutoCAD.Windows.OpenFileDialog pfo = new Autodesk.AutoCAD.Windows.OpenFileDialog("Select Dwg with Title Block to insert",
               path,
               "dwg", "Dwg With Title Block To Insert",
               Autodesk.AutoCAD.Windows.OpenFileDialog.OpenFileDialogFlags.DoNotTransferRemoteFiles |
               Autodesk.AutoCAD.Windows.OpenFileDialog.OpenFileDialogFlags.FileMustExist);


            var result = pfo.ShowDialog();
           if (result != DialogResult.OK)
                return null;


            return pfo.Filename;
        }

        /// <summary>
        /// Lists the source drawing's block definitions other than layouts and lets the user pick
        /// one; returns null when there are none.
        /// </summary>
        string SelectBlock()
        {
            Database blkDb = new Database(false, true);
            blkDb.ReadDwgFile(fBlockDef, FileOpenMode.OpenForReadAndAllShare, true, "");

         

            List<string> blockNames = new List<string>();
            using (var transobj = blkDb.TransactionManager.StartTransaction())
            {

                BlockTable bt = (BlockTable)transobj.GetObject(blkDb.BlockTableId,
                                      OpenMode.ForRead);

                foreach (ObjectId id in bt)
                {

                    var btr = (BlockTableRecord)transobj.GetObject(id, OpenMode.ForRead);
                    // Model and paper space records are left out.
                    if (!btr.IsLayout)
                    {
                        blockNames.Add(btr.Name);
                    }
                }


                // Nothing was changed, so the transaction is aborted.
                transobj.Abort();
            }
            blkDb.Dispose();

            if (blockNames.Count == 0)
            {
                Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("Block not found in selected drawing!");
                return null;
            }


            // Stays null when the dialog is cancelled, which ends the command.
            string selectedname = null;
            SimpleDlg.ShowSelectOptionDialog("Select Block", "Blocks In File:", blockNames, ref selectedname);

            return selectedname;
        }

        /// <summary>
        /// Builds one line per attribute definition of the chosen block, shows the lines in the
        /// editing form and returns its text, or null when cancelled.
        /// </summary>
        string ListBlockAttributes()
        {
            Database blkDb = new Database(false, true);
            blkDb.ReadDwgFile(fBlockDef, FileOpenMode.OpenForReadAndAllShare, true, "");

            List<string> textdefatts = new List<string>();

            using (var transobj = blkDb.TransactionManager.StartTransaction())
            {

                BlockTable bt = (BlockTable)transobj.GetObject(blkDb.BlockTableId,
                                      OpenMode.ForRead);



                ObjectId blkRecId = bt[blockName];
                BlockTableRecord blkRec = (BlockTableRecord)transobj.GetObject(blkRecId,
                                                   OpenMode.ForRead);



                foreach (ObjectId id in blkRec)
                {

                   
                    DBObject obj = transobj.GetObject(id, OpenMode.ForRead);
                    if (obj is AttributeDefinition)
                    {
                        AttributeDefinition attrDef = obj as AttributeDefinition;
                        // The prompt goes inside a comment so RemoveComments drops it; padding to
                        // 40 and 20 characters lines the values up in the Courier New text box.
                        textdefatts.Add(string.Format("/* {0,-40} */ {1,-20}", attrDef.Prompt, attrDef.Tag));

                    }

                }


                transobj.Abort();
            }
            blkDb.Dispose();
            // Sorting whole lines orders them by prompt, since each line starts with its prompt.
            textdefatts.Sort();
             
            return EditTitleBlockDialog.Show(textdefatts);

        }

        /// <summary>
        /// Makes the folder path end in a separator, using the kind of separator the path already
        /// contains.
        /// </summary>
        string PathAddBackslash(string path)
        {
            if (path == null)
                throw new ArgumentNullException("path");

            string separator1 = Path.DirectorySeparatorChar.ToString();
            string separator2 = Path.AltDirectorySeparatorChar.ToString();

            // Trailing white spaces are always ignored but folders may have
            // leading spaces.
            path = path.TrimEnd();

            // Argument is always a directory name then if there is one
            // of allowed separators then I have nothing to do.
            if (path.EndsWith(separator1) || path.EndsWith(separator2))
                return path;

            // If there is the "alt" separator then I add a trailing one.
            if (path.Contains(separator2))
                return path + separator2;

            // If there is not an "alt" separator I add a "normal" one.
            return path + separator1;
        }

        #endregion

        #region Utilities
        /// <summary>
        /// Returns the first maxLength characters of value, or all of it when shorter; a negative
        /// length is taken as its absolute value, and null or empty comes back unchanged.
        /// </summary>
        public static string Left(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value)) return value;
            maxLength = Math.Abs(maxLength);

            return (value.Length <= maxLength
                   ? value
                   : value.Substring(0, maxLength)
                   );
        }


        /// <summary>
        /// Advances the layout count and each counter by one; the counters are boxed ints, so each
        /// is unboxed, incremented and stored back.
        /// </summary>
        void IncCounters()
        {
            countLayouts++;
            if (numericCounters != null)
            {
                for (int i = 0; i < numericCounters.Length; i++)
                {
                    numericCounters[i] = (int)numericCounters[i] + 1;
                }
            }

        }

        /// <summary>
        /// Orders the drawings by file name with a culture-aware comparison; this order decides
        /// which numbers each file's layouts receive.
        /// </summary>
        IList<FileInfo> GetOrderedFiles(FileInfo[] files)
        {
            // Create a list of the file info objects:
            List<FileInfo> fileList = new List<FileInfo>(files);

            // Use a lambda expression to sort the list:
            fileList.Sort((FileInfo file1, FileInfo file2) => file1.Name.CompareTo(file2.Name));

            return fileList;
        }

        #endregion


    }
}
