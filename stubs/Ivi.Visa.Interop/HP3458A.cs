// Stand-in for the HP 3458A multimeter: just the commands VisaComExample sends.
// The voltages it measures are read from the file named by HP3458A_READINGS, one number a line,
// taken in order and from the top again when the list runs out.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Ivi.Visa.Interop
{
	class HP3458A
	{
		const string ReadingsVariable = "HP3458A_READINGS";

		readonly Queue<string> errors = new Queue<string>();
		readonly List<double> memory = new List<double>();
		string answer;
		int readingsPerTrigger;
		int nextReading;
		bool mathStat;
		int nsamp;
		double mean, m2, upper, lower;

		public HP3458A()
		{
			Preset();
		}

		// Several commands may come in one string, separated by ';'.
		public void Write(string data)
		{
			foreach (string command in data.Split(';'))
				Execute(command.Trim());
		}

		// The pending answer, or null when there is none.
		public string Read()
		{
			string s = answer;
			answer = null;
			return s;
		}

		void Execute(string command)
		{
			switch (command)
			{
				case "ID?": answer = "HP3458A"; return;
				case "ERRSTR?": answer = errors.Count > 0 ? errors.Dequeue() : "0,\"NO ERROR\""; return;
				case "PRESET NORM": Preset(); return;
				// Accepted and ignored here, as APER is below, though on the real meter these set
				// arming, triggering, memory and output formats.
				case "TARM AUTO": case "TRIG HOLD": case "MEM FIFO": case "MFORMAT DINT": case "OFORMAT ASCII": return;
				case "TRIG SGL": Trigger(); return;
				case "MATH STAT": mathStat = true; return;
				case "MMATH STAT":
					ClearStats();
					foreach (double x in memory)
						Accumulate(x);
					return;
			}
			string[] words = command.Split(new[] { ' ' }, 2);
			string arg = words.Length > 1 ? words[1].Trim() : "";
			switch (words[0])
			{
				case "APER": return;
				case "NRDGS": readingsPerTrigger = int.Parse(arg.Split(',')[0]); return;
				case "RMATH":
					double? value = Register(arg);
					if (value.HasValue)
					{
						answer = value.Value.ToString("R", CultureInfo.InvariantCulture);
						return;
					}
					break;
			}
			errors.Enqueue("1,\"UNDEFINED COMMAND: " + command + "\"");
		}

		double? Register(string name)
		{
			switch (name)
			{
				case "NSAMP": return nsamp;
				case "MEAN": return mean;
				case "SDEV": return Math.Sqrt(m2 / (nsamp - 1));
				case "UPPER": return upper;
				case "LOWER": return lower;
				default: return null;
			}
		}

		void Preset()
		{
			mathStat = false;
			memory.Clear();
			ClearStats();
			readingsPerTrigger = 1;
		}

		void Trigger()
		{
			string path = Environment.GetEnvironmentVariable(ReadingsVariable);
			string[] lines;
			try
			{
				lines = File.ReadAllLines(path);
			}
			catch (Exception e)
			{
				throw new IOException(ReadingsVariable + " must name a readings file: " + e.Message, e);
			}
			for (int i = 0; i < readingsPerTrigger; i++)
			{
				double x = double.Parse(lines[nextReading++ % lines.Length], CultureInfo.InvariantCulture);
				memory.Add(x);
				if (mathStat)
					Accumulate(x);
			}
		}

		void ClearStats()
		{
			nsamp = 0;
			mean = m2 = 0;
			upper = double.NegativeInfinity;
			lower = double.PositiveInfinity;
		}

		// Running mean and sum of squared deviations (Welford).
		void Accumulate(double x)
		{
			nsamp++;
			double d = x - mean;
			mean += d / nsamp;
			m2 += d * (x - mean);
			upper = Math.Max(upper, x);
			lower = Math.Min(lower, x);
		}
	}
}
