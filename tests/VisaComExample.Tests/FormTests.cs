/*
 * Tests drive the VisaComExample form through its named controls, one fresh shown form per test,
 * against the stub meter at GPIB0::22, whose readings come from the file named by
 * HP3458A_READINGS. A timer started in the constructor closes every form but the main one each 100
 * ms, so modal message boxes cannot block PerformClick. One test starts this assembly again as a
 * program, whose Main selects addresses in turn, to check that ending the program exits cleanly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace VisaComExample.Tests
{
	public class FormTests : IDisposable
	{
		readonly VISAComExample.VisaComExample form = new VISAComExample.VisaComExample();
		readonly Timer closeMessageBoxes = new Timer { Interval = 100 };

		public FormTests()
		{
			// The flag is static and outlives each form, so it is reset or an earlier test's
			// connection would show through.
			VISAComExample.VisaComExample.Globls.connected = false;
			form.Show();
			// A message box is modal: close every form but the main one while it is open.
			closeMessageBoxes.Tick += (s, e) =>
			{
				foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f != form).ToArray())
					open.Close();
			};
			closeMessageBoxes.Start();
		}

		public void Dispose()
		{
			closeMessageBoxes.Dispose();
			form.Dispose();
		}

		/// <summary>
		/// Searches nested controls too; Single throws when the name matches no control or several.
		/// </summary>
		T Find<T>(string name) where T : Control
		{
			return (T)form.Controls.Find(name, true).Single();
		}

		[Fact]
		public void StartShowsDefaults()
		{
			Assert.Equal("GPIB0::22", Find<TextBox>("addrType").Text);
			Assert.True(Find<RadioButton>("RealTime").Checked);
			Assert.False(Find<RadioButton>("Post").Checked);
			foreach (string field in new[] { "Nsamp", "Sdev", "Mean", "Upper", "Lower" })
				Assert.Equal("", Find<TextBox>(field).Text);
			Assert.Equal("Select Address", Find<Button>("SelectAddress").Text);
			Assert.Equal("Get Readings", Find<Button>("GetReadings").Text);
			Assert.Equal("Exit", Find<Button>("EndProg").Text);
		}

		[Fact]
		public void SelectAddressConnectsToTheMeter()
		{
			// Lowercase text and the ::INSTR suffix still reach the stub meter, whose resource
			// pattern ignores case.
			Find<TextBox>("addrType").Text = "gpib0::22::instr";
			Find<Button>("SelectAddress").PerformClick();
			Assert.True(VISAComExample.VisaComExample.Globls.connected);
		}

		[Fact]
		public void ShortAddressIsRefusedAndDefaultPutBack()
		{
			Find<TextBox>("addrType").Text = "22";
			Find<Button>("SelectAddress").PerformClick();
			Assert.False(VISAComExample.VisaComExample.Globls.connected);
			Assert.Equal("GPIB0::22", Find<TextBox>("addrType").Text);
		}

		// Run as a program: select each address given in turn; a path that ends the program ends only this process.
		static void Main(string[] addresses)
		{
			using (FormTests test = new FormTests())
				foreach (string address in addresses)
				{
					test.Find<TextBox>("addrType").Text = address;
					test.Find<Button>("SelectAddress").PerformClick();
				}
		}

		[Fact]
		public void AddressWithNoDeviceAfterAConnectionEndsTheProgram()
		{
			// CodeBase is a file URI, and LocalPath turns it into a path for mono. GPIB0::22
			// connects, then GPIB0::5 has no stub device, so its open throws.
			ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + new Uri(typeof(FormTests).Assembly.CodeBase).LocalPath + "\" GPIB0::22 GPIB0::5");
			start.UseShellExecute = false;
			start.RedirectStandardError = true;
			using (Process program = Process.Start(start))
			{
				// Draining stderr before WaitForExit keeps the child from blocking on a full pipe.
				string errors = program.StandardError.ReadToEnd();
				program.WaitForExit();
				Assert.DoesNotContain("Exception", errors);
				Assert.Equal(0, program.ExitCode);
			}
		}

		[Theory]
		[InlineData("RealTime")]
		[InlineData("Post")]
		public void GetReadingsShowsStatisticsOfTheReadingsTaken(string processing)
		{
			double[] values = { 1.25, -0.5, 3.0 };
			string path = Path.GetTempFileName();
			File.WriteAllLines(path, values.Select(v => v.ToString("R", System.Globalization.CultureInfo.InvariantCulture)));
			Environment.SetEnvironmentVariable("HP3458A_READINGS", path);
			// Both processing modes must give the same statistics for the same readings.
			Find<RadioButton>(processing).Checked = true;

			Find<Button>("GetReadings").PerformClick();

			// The stub cycles through the file, so 100 readings are 34 of 1.25, 33 of -0.5 and 33
			// of 3.0: sum 42.5 - 16.5 + 99 = 125, mean 1.25.
			double[] taken = Enumerable.Range(0, 100).Select(i => values[i % values.Length]).ToArray();
			double mean = taken.Average();
			// Sample deviation with n - 1, as the stub's SDEV register computes it.
			double sdev = Math.Sqrt(taken.Sum(x => (x - mean) * (x - mean)) / (taken.Length - 1));
			Assert.Equal("100", Find<TextBox>("Nsamp").Text);
			// Sdev and Mean are matched to 9 decimal places; Upper and Lower are exact readings,
			// so they are compared exactly.
			Assert.Equal(sdev, double.Parse(Find<TextBox>("Sdev").Text), 9);
			Assert.Equal(mean, double.Parse(Find<TextBox>("Mean").Text), 9);
			Assert.Equal(3.0, double.Parse(Find<TextBox>("Upper").Text));
			Assert.Equal(-0.5, double.Parse(Find<TextBox>("Lower").Text));
			File.Delete(path);
		}
	}
}
