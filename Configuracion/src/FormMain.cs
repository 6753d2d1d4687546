using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace Configuracion
{
	/// <summary>The configuration sent to and read from the device.</summary>
	public class DeviceConfiguration
	{
		public ScriptConfig script = new ScriptConfig();
	}

	/// <summary>
	/// The main window: hosts the script editor and carries out its requests (update, apply, run or
	/// stop) against the device.
	/// </summary>
	public class FormMain : Form
	{
		public static Script dlgScript;
		public static DeviceConfiguration configuration = new DeviceConfiguration();

		private readonly ControllerDevice device;
		private readonly Timer requestTimer = new Timer { Interval = 100 };

		public FormMain(ControllerDevice device)
		{
			this.device = device;
			Text = "Configuración";
			ClientSize = new System.Drawing.Size(800, 560);
			dlgScript = new Script { Dock = DockStyle.Fill };
			Controls.Add(dlgScript);
			// Linked to the device: the script's device buttons are enabled.
			dlgScript.OnlineMode(true);
			dlgScript.is_running = device.Running;
			dlgScript.UpdateScriptExecutionState();
			requestTimer.Tick += (sender, e) => ProcessScriptRequests();
			requestTimer.Start();
			ProcessScriptRequests();
		}

		/// <summary>Carries out the requests that the script control raised.</summary>
		internal void ProcessScriptRequests()
		{
			if (dlgScript.update_script)
			{
				dlgScript.update_script = false;
				configuration.script = JsonConvert.DeserializeObject<ScriptConfig>(device.ScriptJson);
				configuration.script.RecoverJsonData();
				dlgScript.ConfigToUI_Script(false);
			}
			if (dlgScript.apply_script)
			{
				dlgScript.apply_script = false;
				configuration.script.CreateJsonData();
				device.WriteScript(JsonConvert.SerializeObject(configuration.script));
			}
			if (dlgScript.toggle_execution)
			{
				dlgScript.toggle_execution = false;
				device.SetRunning(!device.Running);
				dlgScript.is_running = device.Running;
				dlgScript.UpdateScriptExecutionState();
			}
		}

		public static byte[] CompressString(string text)
		{
			using (MemoryStream output = new MemoryStream())
			{
				using (GZipStream zip = new GZipStream(output, CompressionMode.Compress))
				{
					byte[] data = Encoding.UTF8.GetBytes(text);
					zip.Write(data, 0, data.Length);
				}
				return output.ToArray();
			}
		}

		public static string DecompressString(byte[] data)
		{
			using (GZipStream zip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
			using (StreamReader reader = new StreamReader(zip, Encoding.UTF8))
				return reader.ReadToEnd();
		}

		/// <summary>An IPv4 address in dotted form.</summary>
		public static bool IsIPAddress(string text)
		{
			IPAddress address;
			return Regex.IsMatch(text, @"^\d{1,3}(\.\d{1,3}){3}$") && IPAddress.TryParse(text, out address) && address.AddressFamily == AddressFamily.InterNetwork;
		}

		/// <summary>A MAC address as six dashed hex pairs or twelve hex digits, the forms PhysicalAddress.Parse takes.</summary>
		public static bool IsMACAddress(string text)
		{
			return Regex.IsMatch(text, "^([0-9A-F]{2}-){5}[0-9A-F]{2}$|^[0-9A-F]{12}$");
		}
	}
}
