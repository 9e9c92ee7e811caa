/*
 * A Windows Forms front end that drives a GPIB instrument through the VISA COM formatted I/O
 * interface. The user enters an address and opens it with OpenPort, which checks the instrument's
 * identity reply. Get Readings runs RunProg, which sends one setup string, triggers a single burst
 * and reads back five statistics into the text boxes. The shared Globls.connected flag records
 * whether Dmm holds an open session, and RunProg, OpenPort and End_Prog all consult it. Any error
 * from the instrument or the COM layer is shown in a message box and then the process exits.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using Ivi.Visa.Interop;

namespace VISAComExample
{
	public class VisaComExample : System.Windows.Forms.Form
	{
		/// <summary>
		/// Formatted I/O wrapper for the open instrument session; it is null until OpenPort
		/// succeeds, so every other instrument method depends on OpenPort having run first.
		/// </summary>
		FormattedIO488 Dmm;
		private System.Windows.Forms.Button GetReadings;
		private System.Windows.Forms.Button EndProg;
		private System.Windows.Forms.TextBox addrType;
		private System.Windows.Forms.Button SelectAddress;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.RadioButton RealTime;
		private System.Windows.Forms.RadioButton Post;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.TextBox Nsamp;
		private System.Windows.Forms.TextBox Sdev;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.TextBox Mean;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.TextBox Upper;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.TextBox Lower;
		private System.Windows.Forms.Label label6;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public VisaComExample()
		{
    		InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
    		this.GetReadings = new System.Windows.Forms.Button();
    		this.EndProg = new System.Windows.Forms.Button();
    		this.addrType = new System.Windows.Forms.TextBox();
    		this.SelectAddress = new System.Windows.Forms.Button();
    		this.label1 = new System.Windows.Forms.Label();
    		this.groupBox1 = new System.Windows.Forms.GroupBox();
    		this.Post = new System.Windows.Forms.RadioButton();
    		this.RealTime = new System.Windows.Forms.RadioButton();
    		this.label2 = new System.Windows.Forms.Label();
    		this.Nsamp = new System.Windows.Forms.TextBox();
    		this.Sdev = new System.Windows.Forms.TextBox();
    		this.label3 = new System.Windows.Forms.Label();
    		this.Mean = new System.Windows.Forms.TextBox();
    		this.label4 = new System.Windows.Forms.Label();
    		this.Upper = new System.Windows.Forms.TextBox();
    		this.label5 = new System.Windows.Forms.Label();
    		this.Lower = new System.Windows.Forms.TextBox();
    		this.label6 = new System.Windows.Forms.Label();
    		this.groupBox1.SuspendLayout();
    		this.SuspendLayout();
    		// 
    		// GetReadings
    		// 
    		this.GetReadings.Location = new System.Drawing.Point(90, 280);
    		this.GetReadings.Name = "GetReadings";
    		this.GetReadings.Size = new System.Drawing.Size(92, 24);
    		this.GetReadings.TabIndex = 0;
    		this.GetReadings.Text = "Get Readings";
    		this.GetReadings.Click += new System.EventHandler(this.GetReadings_Click);
    		// 
    		// EndProg
    		// 
    		this.EndProg.Location = new System.Drawing.Point(90, 312);
    		this.EndProg.Name = "EndProg";
    		this.EndProg.Size = new System.Drawing.Size(92, 24);
    		this.EndProg.TabIndex = 1;
    		this.EndProg.Text = "Exit";
    		this.EndProg.Click += new System.EventHandler(this.EndProg_Click);
    		// 
    		// addrType
    		// 
    		this.addrType.Location = new System.Drawing.Point(52, 40);
    		this.addrType.Name = "addrType";
    		this.addrType.Size = new System.Drawing.Size(64, 20);
    		this.addrType.TabIndex = 3;
    		this.addrType.Text = "GPIB0::22";
    		this.addrType.TextChanged += new System.EventHandler(this.addrType_TextChanged);
    		// 
    		// SelectAddress
    		// 
    		this.SelectAddress.Location = new System.Drawing.Point(128, 40);
    		this.SelectAddress.Name = "SelectAddress";
    		this.SelectAddress.Size = new System.Drawing.Size(92, 24);
    		this.SelectAddress.TabIndex = 4;
    		this.SelectAddress.Text = "Select Address";
    		this.SelectAddress.Click += new System.EventHandler(this.SelectAddress_Click);
    		// 
    		// label1
    		// 
    		this.label1.Location = new System.Drawing.Point(8, 0);
    		this.label1.Name = "label1";
    		this.label1.Size = new System.Drawing.Size(256, 24);
    		this.label1.TabIndex = 5;
    		this.label1.Text = "Enter the GPIB address (e.g., GPIB0:22), click on \'Select Address\', and then clic" +
    			"k on \'Get Readings\'.";
    		// 
    		// groupBox1
    		// 
    		this.groupBox1.Controls.Add(this.Post);
    		this.groupBox1.Controls.Add(this.RealTime);
    		this.groupBox1.Location = new System.Drawing.Point(56, 80);
    		this.groupBox1.Name = "groupBox1";
    		this.groupBox1.Size = new System.Drawing.Size(160, 64);
    		this.groupBox1.TabIndex = 6;
    		this.groupBox1.TabStop = false;
    		this.groupBox1.Text = "Select Processing";
    		// 
    		// Post
    		// 
    		this.Post.Location = new System.Drawing.Point(16, 40);
    		this.Post.Name = "Post";
    		this.Post.Size = new System.Drawing.Size(136, 16);
    		this.Post.TabIndex = 1;
    		this.Post.Text = "Post Processing";
    		// 
    		// RealTime
    		// 
    		this.RealTime.Checked = true;
    		this.RealTime.Location = new System.Drawing.Point(16, 16);
    		this.RealTime.Name = "RealTime";
    		this.RealTime.Size = new System.Drawing.Size(136, 16);
    		this.RealTime.TabIndex = 0;
    		this.RealTime.TabStop = true;
    		this.RealTime.Text = "Real Time Processing";
    		// 
    		// label2
    		// 
    		this.label2.Location = new System.Drawing.Point(41, 152);
    		this.label2.Name = "label2";
    		this.label2.Size = new System.Drawing.Size(112, 16);
    		this.label2.TabIndex = 7;
    		this.label2.Text = "Number of Samples:";
    		this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
    		// 
    		// Nsamp
    		// 
    		this.Nsamp.Location = new System.Drawing.Point(148, 152);
    		this.Nsamp.Name = "Nsamp";
    		this.Nsamp.Size = new System.Drawing.Size(40, 20);
    		this.Nsamp.TabIndex = 8;
    		this.Nsamp.TabStop = false;
    		this.Nsamp.Text = "";
    		// 
    		// Sdev
    		// 
    		this.Sdev.Location = new System.Drawing.Point(148, 176);
    		this.Sdev.Name = "Sdev";
    		this.Sdev.Size = new System.Drawing.Size(88, 20);
    		this.Sdev.TabIndex = 10;
    		this.Sdev.TabStop = false;
    		this.Sdev.Text = "";
    		this.Sdev.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
    		// 
    		// label3
    		// 
    		this.label3.Location = new System.Drawing.Point(36, 176);
    		this.label3.Name = "label3";
    		this.label3.Size = new System.Drawing.Size(112, 16);
    		this.label3.TabIndex = 9;
    		this.label3.Text = "Standard Deviation:";
    		this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
    		// 
    		// Mean
    		// 
    		this.Mean.Location = new System.Drawing.Point(148, 200);
    		this.Mean.Name = "Mean";
    		this.Mean.Size = new System.Drawing.Size(88, 20);
    		this.Mean.TabIndex = 12;
    		this.Mean.TabStop = false;
    		this.Mean.Text = "";
    		this.Mean.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
    		// 
    		// label4
    		// 
    		this.label4.Location = new System.Drawing.Point(36, 200);
    		this.label4.Name = "label4";
    		this.label4.Size = new System.Drawing.Size(112, 16);
    		this.label4.TabIndex = 11;
    		this.label4.Text = "Mean (average):";
    		this.label4.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
    		// 
    		// Upper
    		// 
    		this.Upper.Location = new System.Drawing.Point(148, 224);
    		this.Upper.Name = "Upper";
    		this.Upper.Size = new System.Drawing.Size(88, 20);
    		this.Upper.TabIndex = 14;
    		this.Upper.TabStop = false;
    		this.Upper.Text = "";
    		this.Upper.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
    		// 
    		// label5
    		// 
    		this.label5.Location = new System.Drawing.Point(28, 224);
    		this.label5.Name = "label5";
    		this.label5.Size = new System.Drawing.Size(128, 16);
    		this.label5.TabIndex = 13;
    		this.label5.Text = "Upper (maximum value):";
    		this.label5.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
    		// 
    		// Lower
    		// 
    		this.Lower.Location = new System.Drawing.Point(148, 248);
    		this.Lower.Name = "Lower";
    		this.Lower.Size = new System.Drawing.Size(88, 20);
    		this.Lower.TabIndex = 16;
    		this.Lower.TabStop = false;
    		this.Lower.Text = "";
    		this.Lower.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
    		// 
    		// label6
    		// 
    		this.label6.Location = new System.Drawing.Point(28, 248);
    		this.label6.Name = "label6";
    		this.label6.Size = new System.Drawing.Size(128, 16);
    		this.label6.TabIndex = 15;
    		this.label6.Text = "Lower (minimum value):";
    		this.label6.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
    		// 
    		// VisaComExample
    		// 
    		this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
    		this.ClientSize = new System.Drawing.Size(264, 349);
    		this.Controls.Add(this.Lower);
    		this.Controls.Add(this.Upper);
    		this.Controls.Add(this.Mean);
    		this.Controls.Add(this.Sdev);
    		this.Controls.Add(this.Nsamp);
    		this.Controls.Add(this.addrType);
    		this.Controls.Add(this.label6);
    		this.Controls.Add(this.label5);
    		this.Controls.Add(this.label4);
    		this.Controls.Add(this.label3);
    		this.Controls.Add(this.label2);
    		this.Controls.Add(this.groupBox1);
    		this.Controls.Add(this.label1);
    		this.Controls.Add(this.SelectAddress);
    		this.Controls.Add(this.EndProg);
    		this.Controls.Add(this.GetReadings);
    		this.Name = "VisaComExample";
    		this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
    		this.Text = "VisaComExample";
    		this.groupBox1.ResumeLayout(false);
    		this.ResumeLayout(false);
    
		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
    		Application.Run(new VisaComExample());
		}

		/// <summary>
		/// Holds process-wide state: connected is true only between a successful OpenPort and the
		/// port being closed.
		/// </summary>
		public class Globls
		{
    		public static bool connected = false;
   		}
   		
		public void RunProg()
		{
    		// Opens the port lazily when Select Address was never used or the last attempt failed,
    		// and does nothing more if opening fails.
    		if (!Globls.connected)
        		if (!OpenPort())  return;
        	
    		// The button stays disabled while the blocking instrument calls run, and each Refresh
    		// repaints the cleared box at once, because the UI thread is busy until this handler
    		// returns.
    		GetReadings.Enabled = false;
    		Nsamp.Text = "";
    		Nsamp.Refresh();
    		Sdev.Text = "";
    		Sdev.Refresh();
    		Mean.Text = "";
    		Mean.Refresh();
    		Upper.Text = "";
    		Upper.Refresh();
    		Lower.Text = "";
    		Lower.Refresh();
    		// Setup must precede ReturnReadings, since the trigger and the RMATH queries rely on
    		// the modes it configures.
    		Setup();
    		ReturnReadings();
   			GetReadings.Enabled = true;
    		EndProg.Focus();
    		
		}

		public void Setup()
		{
    		try
   	 		{
        		// All commands are joined with semicolons and sent in a single write, with the
        		// statistics command appended only for real-time mode.
        		string cmds;
		        cmds =  "PRESET NORM;";
        		cmds += "NRDGS 100,AUTO;";		// 100 readings per trigger
        		cmds += "TARM AUTO;";
        		cmds += "TRIG HOLD;"; 		// set for single trigger	
        		cmds += "MEM FIFO;";		// set up for reading mem buffer
        		cmds += "MFORMAT DINT;";	// 32 bit ints
        		cmds += "OFORMAT ASCII;";	// set return ints to ascii chars
        		cmds += "APER 1E-4";
        		
				// The two radio buttons share a group box, so exactly one mode applies: real time
				// enables statistics here, and post processing requests them after the trigger in
				// ReturnReadings.
				if (RealTime.Checked)
        			cmds += ";MATH STAT";		// turn stat on to gather real time stats.

        		Dmm.WriteString(cmds, true);
        		Check_Error("Setup");
    		}
    		catch (Exception E)
    		{
        		MessageBox.Show(E.Message + "\nin function: Setup" , "VISAComExample");
        		End_Prog();
    		}
       }   

	public void ReturnReadings()
	{
    		double result;
    
    		try
    		{
        		// Raised from the 2000 ms set at open, in milliseconds, so the reads that follow
        		// the 100-reading burst have time to complete.
        		Dmm.IO.Timeout = 8000;
        		Dmm.WriteString("TRIG SGL", true);  // trigger the Dmm once

				if (Post.Checked)
					Dmm.WriteString("MMATH STAT",true);  // do all the stat calculations          	

        		Dmm.WriteString("RMATH NSAMP", true);
        		// The sample count is read as a double and rounded to a 16-bit integer, so a reply
        		// of 100.0 shows as 100.
        		int NoSamp = Convert.ToInt16((double)Dmm.ReadNumber(IEEEASCIIType.ASCIIType_R8, true));
        		Nsamp.Text = NoSamp.ToString();

        		Dmm.WriteString("RMATH SDEV", true);
        		result = (double)Dmm.ReadNumber(IEEEASCIIType.ASCIIType_R8, true);
        		Sdev.Text = result.ToString();

        		Dmm.WriteString("RMATH MEAN", true);
        		result = (double)Dmm.ReadNumber(IEEEASCIIType.ASCIIType_R8, true);
        		Mean.Text = result.ToString();

        		Dmm.WriteString("RMATH UPPER", true);
        		result = (double)Dmm.ReadNumber(IEEEASCIIType.ASCIIType_R8, true);
        		Upper.Text = result.ToString();

        		Dmm.WriteString("RMATH LOWER", true);
        		result = (double)Dmm.ReadNumber(IEEEASCIIType.ASCIIType_R8, true);
        		Lower.Text = result.ToString();
        		// Checked once after all five values are read, so an instrument error is reported
        		// only after the boxes are filled.
        		Check_Error("ReturnReadings");
    		}
    		catch (Exception E)
    		{
        		MessageBox.Show(E.Message + "\nin function: ReturnReadings" , "VISAComExample");
        		End_Prog();
    		}
		}

	    public bool OpenPort()
    	{
	        string addr, s, opt;

	        try
	        {
    	       // If some Dmm is already open, then close the port.
    	        if (Globls.connected)
    	            Dmm.IO.Close();
    	        // Cleared before anything that can throw, so End_Prog in the catch block does not
    	        // close a session that is already closed.
    	        Globls.connected = false;
        
    	        Dmm = new FormattedIO488Class();

    	        // Now, open the active port and check to see if the 3458A is there.

	            ResourceManager rMgr = new ResourceManagerClass(); 
    
    	        // !!! NOTE !!!
	            // SICL based drivers use sub addressing.
    	        // This is done in the form XX.YY.ZZ where:
        	    //   XX is the interface number (can be omitted, defaults to 0 or "gpib0")
	            //   YY is the primary address   
	            //   ZZ is the seconday address (can be omitted, defaults to 0)
	            //
    	        // IVI-VISA and GPIB devices under the 488.2 standard do not support secondary addressing.
    	        // Therefore the following strings define a valid address as follows:
        	    //   GPIB::XX (default=0)
            	//   GPIB-VXI::XX::YY
	            //
	            // Valid:    "GPIB0::22"
    	        // Invalid:  22.0
        	    //
            	// 	Note:  If the address string is invalid, opening the instrument will fail.
        	 
	            addr = addrType.Text.ToUpper();
    	        // Reads end at a carriage return (character 13), and each I/O operation gets a
    	        // 2000 ms timeout.
    	        opt  = "Timeout = 2000 ; TerminationCharacter = 13 ; TerminationCharacterEnabled = TRUE";
        	        
	            // A rough format check: "GPIB0::22" (9 characters) passes, while a sub-address
	            // such as "22.0" (4 characters) is rejected before any open is attempted.
	            if (addr.Length < 5)		// String in SICL format -- not valid
    	        {
        	        MessageBox.Show("Incorrect address; check address", "VISAComExample");
            	    addrType.Text = "GPIB0::22";
            		addrType.Refresh();
	                Globls.connected = false;
    	            return false;
        	    }
  
  	        	// Opens without locking, with a 2000 ms open timeout, and casts the session so it
  	        	// can be used for message-based I/O.
  	        	Dmm.IO = (IMessage)rMgr.Open(addr, AccessMode.NO_LOCK, 2000, opt);          
    	        Dmm.WriteString("ID?", true);

	            s = Dmm.ReadString();
    	        // A reply that lacks the expected model string leaves the port open, but connected
    	        // stays false.
    	        if (s.IndexOf("3458A") < 0)
        	    {
            	    MessageBox.Show("Incorrect instrument addressed; use the correct address.", "VISAComExample");
               		addrType.Text = "GPIB0::22";
	                addrType.Refresh();
    	            Globls.connected = false;
        	        return false;
            	}

	            Globls.connected = true;
    	        return true;
        	}

	        catch (Exception E)
    	    {
                MessageBox.Show(E.Message + "\nin function: OpenPort" , "VISAComExample");
            	End_Prog();
                return false;
	        }
    	}

    	public void Check_Error(string msg)
    	{
        	string errstr;
	        short errnum;
    	    
    	    try
    	    {
	        	Dmm.WriteString("ERRSTR?", true);
        	    errstr = Dmm.ReadString();
        	    // Keeps only the text before the first comma and parses it as the error number, so
        	    // a reply beginning "0," gives 0, meaning no error.
        	    errnum = Convert.ToInt16(errstr.Remove(errstr.IndexOf(","), errstr.Length - errstr.IndexOf(",")));
            	
            	if (errnum != 0)
            	{
                	// Shows each queued error in turn, querying again until the number reads 0,
                	// and then exits because the run cannot continue.
                	do
                	{
                    	MessageBox.Show(errstr, "VISAComExample");
                    	Dmm.WriteString("ERRSTR?", true);
                    	errstr = Dmm.ReadString();
                    	errnum = Convert.ToInt16(errstr.Remove(errstr.IndexOf(","), errstr.Length - errstr.IndexOf(",")));
                	} while (errnum != 0);
                    	
                	End_Prog();
            	}
            }
        	catch (Exception E)
        	{
            	MessageBox.Show(E.Message + "\nin function: CheckError" , "VISAComExample");
            	End_Prog();
        	}
		}

		/// <summary>
		/// Shared exit path for every error handler; Environment.Exit ends the process, so no code
		/// after a call to this method runs.
		/// </summary>
		public void End_Prog()
		{
			// Close the port if open
			if (Globls.connected)
		    	Dmm.IO.Close();

			// End the program
			System.Environment.Exit(0);
		}
		
		private void GetReadings_Click(object sender, System.EventArgs e)
		{
    		// Run the main subroutine
    		RunProg();
		}

		private void SelectAddress_Click(object sender, System.EventArgs e)
		{
    		// Open the port
    		OpenPort();
		}

		private void EndProg_Click(object sender, System.EventArgs e)
		{
    		// Close active ports (if open) and exit the demo
    		End_Prog();
		}

		private void addrType_TextChanged(object sender, System.EventArgs e)
		{
		
		}
	}
}
