/*
 * Turns each presence notification's JSON into CallData for OnNotify, reporting each call id only
 * once by remembering ids in _activeCallIds, since a notification lists every active call again.
 * Handlers run through Parent's UI thread when Parent is set, else on the notifying thread.
 */
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using RingCentral.Subscription;
using Entities.CallCenter.Classes;

namespace CloudPhoneSystems.Classes
{
	public partial class RingCentralAPI
	{
		/// <summary>
		/// Presence notification: each active call not seen before is reported once.
		/// </summary>
		private void NotificationEvent(object sender, SubscriptionEventArgs args)
		{
			if (OnNotify == null) return;
			var activeCalls = JObject.Parse(args.Message)["body"]?["activeCalls"];
			if (activeCalls == null) return;
			foreach (var call in activeCalls)
			{
				var id = (string)call["id"];
				// Ids are never removed here, so a call repeated in later notifications is
				// skipped.
				if (_activeCallIds.Contains(id)) continue;
				_activeCallIds.Add(id);
				var direction = (string)call["direction"];
				var callData = new CallData { CallDirection = CallDirection.Unknown };
				// A direction other than Inbound or Outbound still notifies, with Unknown and no
				// number or name.
				if (direction == "Inbound")
				{
					callData = new CallData { CallDirection = CallDirection.Inbound, PhoneNumber = (string)call["from"], CallerName = (string)call["fromName"] };
				}
				else if (direction == "Outbound")
				{
					callData = new CallData { CallDirection = CallDirection.Outbound, PhoneNumber = (string)call["to"], CallerName = (string)call["toName"] };
				}
				if (Parent != null)
				{
					Common.Methods.InvokeMethod(new MethodInvoker(() => { OnNotify(callData); }), Parent);
				}
				else
				{
					OnNotify(callData);
				}
			}
		}
	}
}
