namespace JPK
{
    partial class frmMain
    {
        #region Windows Form Designer generated code

        /// <summary>
        /// Utworzenie i rozmieszczenie kontrolek formularza
        /// </summary>
        private void InitializeComponent()
        {
            this.saveVATDlg = new System.Windows.Forms.SaveFileDialog();
            this.panel1 = new System.Windows.Forms.Panel();
            this.label2 = new System.Windows.Forms.Label();
            this.odPicker = new System.Windows.Forms.DateTimePicker();
            this.label3 = new System.Windows.Forms.Label();
            this.doPicker = new System.Windows.Forms.DateTimePicker();
            this.panel2 = new System.Windows.Forms.Panel();
            this.gbCelZlozenia = new System.Windows.Forms.GroupBox();
            this.gbCelZlozeniaBase = new System.Windows.Forms.RadioButton();
            this.gbCelZlozeniaFix = new System.Windows.Forms.RadioButton();
            this.lblInformacje = new System.Windows.Forms.Label();
            this.panel3 = new System.Windows.Forms.Panel();
            this.tabJPK = new System.Windows.Forms.TabControl();
            this.tabVAT = new System.Windows.Forms.TabPage();
            this.label1 = new System.Windows.Forms.Label();
            this.cbverVAT = new System.Windows.Forms.ComboBox();
            this.cmdVATExecute = new System.Windows.Forms.Button();
            this.tabFaktury = new System.Windows.Forms.TabPage();
            this.cmdFAExecute = new System.Windows.Forms.Button();
            this.tabRB = new System.Windows.Forms.TabPage();
            this.cbRachunkiList = new System.Windows.Forms.ComboBox();
            this.cmdWBExecute = new System.Windows.Forms.Button();
            this.tabVAT7 = new System.Windows.Forms.TabPage();
            this.cmdVAT7 = new System.Windows.Forms.Button();
            this.tabInfo = new System.Windows.Forms.TabPage();
            this.webBrowser1 = new System.Windows.Forms.WebBrowser();
            this.tabLog = new System.Windows.Forms.TabPage();
            this.panel4 = new System.Windows.Forms.Panel();
            this.label4 = new System.Windows.Forms.Label();
            this.cmdOpenLog = new System.Windows.Forms.Button();
            this.lstLog = new System.Windows.Forms.ListBox();
            this.panel1.SuspendLayout();
            this.panel2.SuspendLayout();
            this.gbCelZlozenia.SuspendLayout();
            this.panel3.SuspendLayout();
            this.tabJPK.SuspendLayout();
            this.tabVAT.SuspendLayout();
            this.tabFaktury.SuspendLayout();
            this.tabRB.SuspendLayout();
            this.tabVAT7.SuspendLayout();
            this.tabInfo.SuspendLayout();
            this.tabLog.SuspendLayout();
            this.panel4.SuspendLayout();
            this.SuspendLayout();
            // 
            // saveVATDlg
            // 
            this.saveVATDlg.DefaultExt = "xml";
            this.saveVATDlg.Filter = "Pliki XML (*.xml)|*.xml|Wszystkie pliki (*.*)|*.*";
            this.saveVATDlg.Title = "Zapisz plik JPK";
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.label2);
            this.panel1.Controls.Add(this.odPicker);
            this.panel1.Controls.Add(this.label3);
            this.panel1.Controls.Add(this.doPicker);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(640, 44);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.ForeColor = System.Drawing.Color.White;
            this.label2.Location = new System.Drawing.Point(12, 15);
            this.label2.Name = "label2";
            this.label2.Text = "Data od:";
            // 
            // odPicker
            // 
            this.odPicker.Format = System.Windows.Forms.DateTimePickerFormat.Short;
            this.odPicker.Location = new System.Drawing.Point(80, 11);
            this.odPicker.Name = "odPicker";
            this.odPicker.Size = new System.Drawing.Size(120, 20);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.ForeColor = System.Drawing.Color.White;
            this.label3.Location = new System.Drawing.Point(230, 15);
            this.label3.Name = "label3";
            this.label3.Text = "Data do:";
            // 
            // doPicker
            // 
            this.doPicker.Format = System.Windows.Forms.DateTimePickerFormat.Short;
            this.doPicker.Location = new System.Drawing.Point(298, 11);
            this.doPicker.Name = "doPicker";
            this.doPicker.Size = new System.Drawing.Size(120, 20);
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.gbCelZlozenia);
            this.panel2.Controls.Add(this.lblInformacje);
            this.panel2.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(640, 190);
            // 
            // gbCelZlozenia
            // 
            this.gbCelZlozenia.Controls.Add(this.gbCelZlozeniaBase);
            this.gbCelZlozenia.Controls.Add(this.gbCelZlozeniaFix);
            this.gbCelZlozenia.Location = new System.Drawing.Point(12, 8);
            this.gbCelZlozenia.Name = "gbCelZlozenia";
            this.gbCelZlozenia.Size = new System.Drawing.Size(180, 80);
            this.gbCelZlozenia.Text = "Cel złożenia";
            // 
            // gbCelZlozeniaBase
            // 
            this.gbCelZlozeniaBase.AutoSize = true;
            this.gbCelZlozeniaBase.Checked = true;
            this.gbCelZlozeniaBase.Location = new System.Drawing.Point(12, 22);
            this.gbCelZlozeniaBase.Name = "gbCelZlozeniaBase";
            this.gbCelZlozeniaBase.TabStop = true;
            this.gbCelZlozeniaBase.Tag = "1";
            this.gbCelZlozeniaBase.Text = "Złożenie pliku";
            // 
            // gbCelZlozeniaFix
            // 
            this.gbCelZlozeniaFix.AutoSize = true;
            this.gbCelZlozeniaFix.Location = new System.Drawing.Point(12, 48);
            this.gbCelZlozeniaFix.Name = "gbCelZlozeniaFix";
            this.gbCelZlozeniaFix.Tag = "2";
            this.gbCelZlozeniaFix.Text = "Korekta pliku";
            // 
            // lblInformacje
            // 
            this.lblInformacje.Location = new System.Drawing.Point(210, 8);
            this.lblInformacje.Name = "lblInformacje";
            this.lblInformacje.Size = new System.Drawing.Size(420, 176);
            // 
            // panel3
            // 
            this.panel3.Controls.Add(this.tabJPK);
            this.panel3.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel3.Name = "panel3";
            // 
            // tabJPK
            // 
            this.tabJPK.Controls.Add(this.tabVAT);
            this.tabJPK.Controls.Add(this.tabFaktury);
            this.tabJPK.Controls.Add(this.tabRB);
            this.tabJPK.Controls.Add(this.tabVAT7);
            this.tabJPK.Controls.Add(this.tabInfo);
            this.tabJPK.Controls.Add(this.tabLog);
            this.tabJPK.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabJPK.Name = "tabJPK";
            this.tabJPK.SelectedIndex = 0;
            // 
            // tabVAT
            // 
            this.tabVAT.Controls.Add(this.label1);
            this.tabVAT.Controls.Add(this.cbverVAT);
            this.tabVAT.Controls.Add(this.cmdVATExecute);
            this.tabVAT.Name = "tabVAT";
            this.tabVAT.Text = "JPK_VAT";
            this.tabVAT.UseVisualStyleBackColor = true;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 19);
            this.label1.Name = "label1";
            this.label1.Text = "Wersja pliku:";
            // 
            // cbverVAT
            // 
            this.cbverVAT.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbverVAT.Items.AddRange(new object[] {
            "JPK_VAT (1)",
            "JPK_VAT (2)"});
            this.cbverVAT.Location = new System.Drawing.Point(100, 15);
            this.cbverVAT.Name = "cbverVAT";
            this.cbverVAT.Size = new System.Drawing.Size(160, 21);
            // 
            // cmdVATExecute
            // 
            this.cmdVATExecute.Location = new System.Drawing.Point(12, 50);
            this.cmdVATExecute.Name = "cmdVATExecute";
            this.cmdVATExecute.Size = new System.Drawing.Size(248, 30);
            this.cmdVATExecute.Text = "Generuj plik JPK_VAT";
            this.cmdVATExecute.UseVisualStyleBackColor = true;
            this.cmdVATExecute.Click += new System.EventHandler(this.cmdVATExecute_Click);
            // 
            // tabFaktury
            // 
            this.tabFaktury.Controls.Add(this.cmdFAExecute);
            this.tabFaktury.Name = "tabFaktury";
            this.tabFaktury.Text = "JPK_FA";
            this.tabFaktury.UseVisualStyleBackColor = true;
            // 
            // cmdFAExecute
            // 
            this.cmdFAExecute.Location = new System.Drawing.Point(12, 15);
            this.cmdFAExecute.Name = "cmdFAExecute";
            this.cmdFAExecute.Size = new System.Drawing.Size(248, 30);
            this.cmdFAExecute.Text = "Generuj plik JPK_FA";
            this.cmdFAExecute.UseVisualStyleBackColor = true;
            this.cmdFAExecute.Click += new System.EventHandler(this.cmdFAExecute_Click);
            // 
            // tabRB
            // 
            this.tabRB.Controls.Add(this.cbRachunkiList);
            this.tabRB.Controls.Add(this.cmdWBExecute);
            this.tabRB.Name = "tabRB";
            this.tabRB.Text = "JPK_WB";
            this.tabRB.UseVisualStyleBackColor = true;
            // 
            // cbRachunkiList
            // 
            this.cbRachunkiList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbRachunkiList.Location = new System.Drawing.Point(12, 15);
            this.cbRachunkiList.Name = "cbRachunkiList";
            this.cbRachunkiList.Size = new System.Drawing.Size(420, 21);
            // 
            // cmdWBExecute
            // 
            this.cmdWBExecute.Location = new System.Drawing.Point(12, 50);
            this.cmdWBExecute.Name = "cmdWBExecute";
            this.cmdWBExecute.Size = new System.Drawing.Size(248, 30);
            this.cmdWBExecute.Text = "Generuj pliki JPK_WB";
            this.cmdWBExecute.UseVisualStyleBackColor = true;
            this.cmdWBExecute.Click += new System.EventHandler(this.cmdWBExecute_Click);
            // 
            // tabVAT7
            // 
            this.tabVAT7.Controls.Add(this.cmdVAT7);
            this.tabVAT7.Name = "tabVAT7";
            this.tabVAT7.Text = "VAT-7";
            this.tabVAT7.UseVisualStyleBackColor = true;
            // 
            // cmdVAT7
            // 
            this.cmdVAT7.Location = new System.Drawing.Point(12, 15);
            this.cmdVAT7.Name = "cmdVAT7";
            this.cmdVAT7.Size = new System.Drawing.Size(248, 30);
            this.cmdVAT7.Text = "Generuj deklarację VAT-7";
            this.cmdVAT7.UseVisualStyleBackColor = true;
            this.cmdVAT7.Click += new System.EventHandler(this.cmdVAT7_Click);
            // 
            // tabInfo
            // 
            this.tabInfo.Controls.Add(this.webBrowser1);
            this.tabInfo.Name = "tabInfo";
            this.tabInfo.Text = "Info";
            this.tabInfo.UseVisualStyleBackColor = true;
            // 
            // webBrowser1
            // 
            this.webBrowser1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.webBrowser1.Name = "webBrowser1";
            // 
            // tabLog
            // 
            this.tabLog.Controls.Add(this.lstLog);
            this.tabLog.Controls.Add(this.panel4);
            this.tabLog.Name = "tabLog";
            this.tabLog.Text = "Log";
            this.tabLog.UseVisualStyleBackColor = true;
            // 
            // panel4
            // 
            this.panel4.Controls.Add(this.label4);
            this.panel4.Controls.Add(this.cmdOpenLog);
            this.panel4.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel4.Name = "panel4";
            this.panel4.Size = new System.Drawing.Size(632, 40);
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(8, 13);
            this.label4.Name = "label4";
            this.label4.Text = "Dziennik zdarzeń programu (Events.log)";
            // 
            // cmdOpenLog
            // 
            this.cmdOpenLog.Location = new System.Drawing.Point(300, 6);
            this.cmdOpenLog.Name = "cmdOpenLog";
            this.cmdOpenLog.Size = new System.Drawing.Size(140, 28);
            this.cmdOpenLog.Text = "Otwórz log";
            this.cmdOpenLog.UseVisualStyleBackColor = true;
            this.cmdOpenLog.Click += new System.EventHandler(this.cmdOpenLog_Click);
            // 
            // lstLog
            // 
            this.lstLog.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lstLog.Name = "lstLog";
            // 
            // frmMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(640, 480);
            this.Controls.Add(this.panel3);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.panel1);
            this.Name = "frmMain";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "ZBYT - JPK";
            this.Load += new System.EventHandler(this.frmMain_Load);
            this.Shown += new System.EventHandler(this.frmMain_Shown);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.panel2.ResumeLayout(false);
            this.gbCelZlozenia.ResumeLayout(false);
            this.gbCelZlozenia.PerformLayout();
            this.panel3.ResumeLayout(false);
            this.tabJPK.ResumeLayout(false);
            this.tabVAT.ResumeLayout(false);
            this.tabVAT.PerformLayout();
            this.tabFaktury.ResumeLayout(false);
            this.tabRB.ResumeLayout(false);
            this.tabVAT7.ResumeLayout(false);
            this.tabInfo.ResumeLayout(false);
            this.tabLog.ResumeLayout(false);
            this.panel4.ResumeLayout(false);
            this.panel4.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion
    }
}
