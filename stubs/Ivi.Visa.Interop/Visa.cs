// Stand-in for the VISA COM library (Ivi.Visa.Interop): just the members VisaComExample calls.
// A GPIB session reaches the stand-in HP 3458A (HP3458A.cs) at GPIB0::22.
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Ivi.Visa.Interop
{
	public enum AccessMode { NO_LOCK }

	public enum IEEEASCIIType { ASCIIType_R8 }

	public interface IMessage
	{
		int Timeout { get; set; }
		void WriteString(string data);
		string ReadString();
		void Close();
	}

	public interface ResourceManager
	{
		IMessage Open(string resourceName, AccessMode mode, int openTimeout, string optionString);
	}

	public interface FormattedIO488
	{
		IMessage IO { get; set; }
		void WriteString(string data, bool flushAndEND);
		string ReadString();
		object ReadNumber(IEEEASCIIType type, bool flushToEND);
	}

	public class ResourceManagerClass : ResourceManager
	{
		// GPIB<board>::<primary>[::INSTR]; a missing board number means board 0.
		static readonly Regex Gpib = new Regex(@"^GPIB(\d*)::(\d+)(::INSTR)?$", RegexOptions.IgnoreCase);

		public IMessage Open(string resourceName, AccessMode mode, int openTimeout, string optionString)
		{
			Match m = Gpib.Match(resourceName);
			// Only GPIB board 0, primary address 22 opens here, and anything else throws
			// ArgumentException; the real library opens whatever instrument answers.
			if (!m.Success || int.Parse("0" + m.Groups[1].Value) != 0 || int.Parse(m.Groups[2].Value) != 22)
				throw new ArgumentException("No device answers at resource " + resourceName);
			return new Session(new HP3458A());
		}
	}

	class Session : IMessage
	{
		HP3458A device;

		public Session(HP3458A device)
		{
			this.device = device;
		}

		public int Timeout { get; set; } = 2000;

		public void WriteString(string data)
		{
			device.Write(data);
		}

		public string ReadString()
		{
			string answer = device.Read();
			// Fails at once with TimeoutException rather than waiting Timeout; real VISA COM
			// waits, then raises a COMException.
			if (answer == null)
				throw new TimeoutException("No answer from the device within " + Timeout + " ms");
			return answer;
		}

		public void Close()
		{
			device = null;
		}
	}

	public class FormattedIO488Class : FormattedIO488
	{
		public IMessage IO { get; set; }

		public void WriteString(string data, bool flushAndEND)
		{
			IO.WriteString(data);
		}

		public string ReadString()
		{
			return IO.ReadString();
		}

		public object ReadNumber(IEEEASCIIType type, bool flushToEND)
		{
			return double.Parse(IO.ReadString(), NumberStyles.Float, CultureInfo.InvariantCulture);
		}
	}
}
