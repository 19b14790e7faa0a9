/*
 * Contract for key actions: the plugin injects itself and a context, then forwards host events.
 */
using Newtonsoft.Json.Linq;

namespace sdPlugin
{
    interface IAction
    {
		StreamDeckPlugin Plugin { set; }
		JValue Context { get; set; }

		void OnKeyDown(JObject data);
		void OnKeyUp(JObject data);
		void OnDidReceiveSettings(JObject data);
		void OnTitleParametersDidChange(JObject data);
		void OnTitleAvailable();
	}
}
