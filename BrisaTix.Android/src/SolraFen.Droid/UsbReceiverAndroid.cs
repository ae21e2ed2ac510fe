/*
 * Turns USB broadcasts into calls of the subscribed actions. Register signs up the shared instance
 * from the dependency service, so the object that holds the subscriptions is the one Android
 * calls. OnReceive passes each intent to HandleOnReceive, which always dispatches to that shared
 * instance by action. Subscriptions can only be added; none can be removed here.
 */
using System;
using Android.App;
using Android.Content;
using Android.Hardware.Usb;
using SolraFen.USB;
using SolraFen.USB.Droid;

[assembly: Xamarin.Forms.Dependency(typeof(UsbReceiverAndroid))]
namespace SolraFen.USB.Droid
{
	/// <summary>
	/// Receives the USB broadcasts and hands them on to the actions subscribed through IStaticUsbServices.
	/// </summary>
	public class UsbReceiverAndroid : BroadcastReceiver, IStaticUsbServices
	{
		/// <summary>
		/// This is also the action of the permission pending intent, so the user's answer comes
		/// back to this receiver.
		/// </summary>
		public const string ACTION_USB_PERMISSION = "com.drarevan.axxessapplication.action.USB_PERMISSION";

		/// <summary>
		/// The flag is static, so a second Register or Unregister does nothing.
		/// </summary>
		private static bool m_Registered;

		private Action m_OnDeviceAttached;
		private Action m_OnDeviceDetached;
		private Action<bool> m_OnPermissionGranted;

		private static UsbReceiverAndroid Instance
		{
			get
			{
				return (UsbReceiverAndroid)Xamarin.Forms.DependencyService.Get<IStaticUsbServices>();
			}
		}

		public void SubscribeToOnDeviceAttached(Action OnDeviceAttaced)
		{
			// Delegates combine, so an action subscribed twice is called twice.
			m_OnDeviceAttached += OnDeviceAttaced;
		}

		public void SubscribeToOnDeviceDetached(Action OnDeviceDetached)
		{
			m_OnDeviceDetached += OnDeviceDetached;
		}

		public void SubscribeToOnPermissionGranted(Action<bool> OnPermissionGranted)
		{
			m_OnPermissionGranted += OnPermissionGranted;
		}

		public static void Register()
		{
			if (!m_Registered)
			{
				// The accessory-attached action is not in this filter. That case below runs only
				// for intents handed to HandleOnReceive directly.
				IntentFilter filter = new IntentFilter(UsbManager.ActionUsbDeviceAttached);
				filter.AddAction(UsbManager.ActionUsbDeviceDetached);
				filter.AddAction(UsbManager.ActionUsbAccessoryDetached);
				filter.AddAction(ACTION_USB_PERMISSION);
				Application.Context.RegisterReceiver(Instance, filter);
				m_Registered = true;
			}
		}

		public static void Unregister()
		{
			if (m_Registered)
			{
				Application.Context.UnregisterReceiver(Instance);
				m_Registered = false;
			}
		}

		public override void OnReceive(Context context, Intent intent)
		{
			HandleOnReceive(context, intent);
		}

		public static void HandleOnReceive(Context context, Intent intent)
		{
			switch (intent.Action)
			{
				case UsbManager.ActionUsbDeviceAttached:
				case UsbManager.ActionUsbAccessoryAttached:
					Instance.m_OnDeviceAttached?.Invoke();
					break;
				case UsbManager.ActionUsbDeviceDetached:
				case UsbManager.ActionUsbAccessoryDetached:
					Instance.m_OnDeviceDetached?.Invoke();
					break;
				case ACTION_USB_PERMISSION:
					// An answer without the extra counts as denied.
					Instance.m_OnPermissionGranted?.Invoke(intent.GetBooleanExtra(UsbManager.ExtraPermissionGranted, false));
					break;
			}
		}
	}
}
