// Stand-in for the field controller that the configuration tool talks to; a device is not rebuilt
// here. It keeps in memory the script configuration JSON it was last sent and its run state.
namespace Configuracion
{
	public class ControllerDevice
	{
		/// <summary>The script configuration JSON last sent; before any, an empty configuration.</summary>
		public string ScriptJson { get; private set; } = "{}";
		public bool Running { get; private set; }

		public void WriteScript(string json) { ScriptJson = json; }
		public void SetRunning(bool running) { Running = running; }
	}
}
