/*
 * Hosts the web UI and bridges it to native code in both directions. The HybridWebView calls
 * actions registered by name with a string payload from the page. Results and USB events go back
 * as JavaScript calls on page functions such as UsbStateChange, HandleConnectionError and named
 * callbacks. The page implements IEventManager for ElderixDeviceHandler, so every device event
 * becomes one or two JavaScript calls. Those calls are queued onto the main thread. The device
 * handler is created in the constructor but only scans when the page sends checkForDevices.
 */
using System;
using SolraFen;
using SolraFen.USB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;

namespace BrisaTix
{
    public class HybridWebViewPage : ContentPage, IEventManager
    {
        // Debug
        public static Label debugoutputlabel = new Label();
        /// <summary>
        /// Captured during static initialization of this type; DebugOutputOverlay compares against
        /// it to decide whether it must marshal to the UI thread.
        /// </summary>
        public static int MainThreadID = Environment.CurrentManagedThreadId;

        HybridWebView hybridWebView;
        private ElderixDeviceHandler elderixUsbDeviceHandler;

        public HybridWebViewPage()
        {
            // Keeps iOS content inside the safe area; the extra 20-unit top padding set below
            // applies only on iOS.
            On<iOS>().SetUseSafeArea(true);

            hybridWebView = new HybridWebView
            {
                Uri = "index.html",
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
            };

            // These names are the keys the web content uses to call native code. Registering a
            // name twice would throw from the underlying Dictionary.Add.
            hybridWebView.RegisterAction("call", OnActionCall);
            hybridWebView.RegisterAction("email", OnActionEmail);
            hybridWebView.RegisterAction("feedback", OnActionFeedback);
            hybridWebView.RegisterAction("web", OnActionWeb);
            hybridWebView.RegisterAction("pdf", OnActionPDF);
            hybridWebView.RegisterAction("ajax", OnActionAjax);
            hybridWebView.RegisterAction("usbCommand", OnActionUsbCommand);
            hybridWebView.RegisterAction("checkForDevices", OnActionCheckForDevices);
            hybridWebView.RegisterAction("alert", OnActionAlert);

            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    Padding = new Thickness(0, 20, 0, 0);
                    break;
                case Device.Android:
                default:
                    Padding = new Thickness(0, 0, 0, 0);
                    break;
            }

            Content = hybridWebView;

            // Passing this makes the page the handler's IEventManager; device scanning waits for
            // the page's checkForDevices action.
            elderixUsbDeviceHandler = new ElderixDeviceHandler(this);
        }

        public void ExecuteJavascript(string javascript)
        {
            // The call is always queued, even on the main thread, so scripts run later and in the
            // order they were queued.
            Device.BeginInvokeOnMainThread(() => { hybridWebView.ExecuteJavascript(javascript); });
        }

        private void OnActionCall(string data)
        {
            // Failures are swallowed, so the page gets no feedback when dialing is unsupported or
            // the number is missing.
            try
            {
                Xamarin.Essentials.PhoneDialer.Open(data);
            }
            catch (ArgumentNullException)
            {
            }
            catch (Xamarin.Essentials.FeatureNotSupportedException)
            {
            }
            catch (Exception)
            {
            }
        }

        private void OnActionEmail(string data)
        {
            try
            {
                // Builds a message with a fixed subject and the payload string as the only
                // recipient.
                var message = new Xamarin.Essentials.EmailMessage
                {
                    Subject = "Help with BrisaTix",
                    To = new System.Collections.Generic.List<string>() { data }
                };
                Xamarin.Essentials.Email.ComposeAsync(message);
            }
            catch (Xamarin.Essentials.FeatureNotSupportedException)
            {
            }
            catch (Exception)
            {
            }
        }

        private void OnActionFeedback(string data)
        {
            SytaRia.AppRatingDialog.GoToStoreListing();
        }

        /// <summary>
        /// The payload must be an absolute URI; anything else makes the Uri constructor throw
        /// before the browser opens. OnActionPDF below does the same.
        /// </summary>
        public void OnActionWeb(string data)
        {
            Xamarin.Essentials.Browser.OpenAsync(new Uri(data), Xamarin.Essentials.BrowserLaunchMode.SystemPreferred);
        }

        public void OnActionPDF(string data)
        {
            Xamarin.Essentials.Browser.OpenAsync(new Uri(data), Xamarin.Essentials.BrowserLaunchMode.SystemPreferred);
        }

        /// <summary>
        /// The payload is JSON with url, returnType and cb keys. AJAXRequest is async void, so this
        /// returns as soon as the request starts.
        /// </summary>
        private void OnActionAjax(string data)
        {
            JObject jsonData = JObject.Parse(data);
            AJAXRequest((string)jsonData["url"], (string)jsonData["returnType"], (string)jsonData["cb"]);
        }

        /// <summary>
        /// The payload JSON uses "cmd" and "buffer" keys, mapped by the attributes on
        /// InvokeWriteToUSBParameters.
        /// </summary>
        private void OnActionUsbCommand(string data)
        {
            var jsonData = JsonConvert.DeserializeObject<InvokeWriteToUSBParameters>(data);
            elderixUsbDeviceHandler.InvokeWriteToUSB(jsonData.command, jsonData.buffer);
        }

        private void OnActionCheckForDevices(string data)
        {
            // The scan runs on the UI thread, which makes it one of the two threads that can enter
            // the handler's lock.
            Device.BeginInvokeOnMainThread(() =>
            {
                elderixUsbDeviceHandler.Initialize();
            });
        }

        private void OnActionAlert(string data)
        {
            JObject jsonData = JObject.Parse(data);

            Device.BeginInvokeOnMainThread(async () =>
            {
                bool result = false;
                // The two-button dialog is used only when button2 is neither null nor empty; it
                // yields true or false. The one-button form leaves result false.
                if (((string)(jsonData["button2"]) != "") && ((string)(jsonData["button2"]) != null))
                {
                    result = await DisplayAlert((string)(jsonData["title"]), (string)(jsonData["text"]), (string)(jsonData["button1"]), (string)(jsonData["button2"]));
                }
                else
                {
                    await DisplayAlert((string)(jsonData["title"]), (string)(jsonData["text"]), (string)(jsonData["button1"]));
                }
                // Already on the main thread, so the web view is called directly. bool.ToString
                // gives the callback 'True' or 'False', e.g. onAlert('True').
                hybridWebView.ExecuteJavascript((string)jsonData["callback"] + "('" + result.ToString() + "')");
            });
        }

        /// <summary>
        /// Fetches a URL and returns the result to the named JavaScript callback as {success, obj}.
        /// firmwareFile sends the bytes to the device and reports obj:null. buffer turns the bytes
        /// into an array literal, e.g. {1, 255} becomes [1,255]. Any other type inserts the body
        /// text verbatim, so it must be a valid JavaScript expression such as JSON.
        /// </summary>
        public async void AJAXRequest(string url, string returnType, string jsCallback)
        {
            var httpClient = new System.Net.Http.HttpClient();
            try
            {
                var requestUri = new Uri(url);
                var response = await httpClient.GetAsync(requestUri);
                if (response.IsSuccessStatusCode)
                {
                    String content = "null";

                    if (returnType == "firmwareFile")
                    {
                        Byte[] buff = await response.Content.ReadAsByteArrayAsync();

                        elderixUsbDeviceHandler.InvokeWriteToUSB(returnType, buff);
                    }
                    else if (returnType == "buffer")
                    {
                        Byte[] buff = await response.Content.ReadAsByteArrayAsync();

                        content = "[" + string.Join<Byte>(",", buff) + "]";
                    }
                    else
                    {
                        content = await response.Content.ReadAsStringAsync();
                    }

                    // This queues to the main thread, and ExecuteJavascript then queues again, so
                    // the callback runs two dispatch hops later.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        ExecuteJavascript(jsCallback + "({success: true, obj:" + content + "})");
                    });
                }
                else
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        ExecuteJavascript(jsCallback + "({success: false, obj:{}})");
                    });
                }
            }
            catch (Exception)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    ExecuteJavascript(jsCallback + "({success: false, obj:{}})");
                });
            }
        }

        /// <summary>
        /// Android devices report their vendor and product ids as numbers; Android and Apple
        /// accessories report only type 'accessory'. Any other interface type is ignored.
        /// </summary>
        public void OnDeviceAttached(IUsbInterface usbInterface)
        {
            if (usbInterface is SolraFen.USB.IUsbDeviceAndroid)
            {
                SytaRia.Toast.ToastShort(@"ELDERIX Device attached");
                SolraFen.USB.IUsbDeviceAndroid usbDevice = (SolraFen.USB.IUsbDeviceAndroid)usbInterface;
                ExecuteJavascript($"UsbStateChange('attached', {{type: 'device', vid: {usbDevice.VendorId}, pid: {usbDevice.ProductId}}});");
            }
            else if ((usbInterface is SolraFen.USB.IUsbAccessoryAndroid) || (usbInterface is SolraFen.USB.IUsbAccessoryApple))
            {
                SytaRia.Toast.ToastShort(@"AX-HUB attached");
                ExecuteJavascript($"UsbStateChange('attached', {{type: 'accessory'}});");
            }
        }

        public void OnDeviceDetached()
        {
            // Always reported as type 'device', even when an accessory was detached.
            SytaRia.Toast.ToastShort(@"Device detached");
            ExecuteJavascript($"UsbStateChange('detached', {{type:'device'}});");
        }

        public void OnUserPermissionRequested()
        {
            ExecuteJavascript($"console.log('Requesting permission for device');");
            ExecuteJavascript($"UsbStateChange('needpermission');");
        }

        public void OnUserPermissionGranted()
        {
            ExecuteJavascript($"console.log('User granted permission for device');");
            ExecuteJavascript($"UsbStateChange('permissiongranted');");
        }

        public void OnUserPermissionDenied()
        {
            ExecuteJavascript($"console.log('User denied permission for device');");
            ExecuteJavascript($"UsbStateChange('permissiondenied');");
        }

        /// <summary>
        /// Sent after the driver opened; it uses the same payload shape as the 'attached' event,
        /// but with the 'detected' state.
        /// </summary>
        public void OnDeviceConnectionSuccess(IUsbInterface usbInterface)
        {
            if (usbInterface is SolraFen.USB.IUsbDeviceAndroid)
            {
                SolraFen.USB.IUsbDeviceAndroid usbDevice = (SolraFen.USB.IUsbDeviceAndroid)usbInterface;
                ExecuteJavascript($"UsbStateChange('detected', {{type: 'device', vid: {usbDevice.VendorId}, pid: {usbDevice.ProductId}}});");
            }
            else if ((usbInterface is SolraFen.USB.IUsbAccessoryAndroid) || (usbInterface is SolraFen.USB.IUsbAccessoryApple))
            {
                ExecuteJavascript($"UsbStateChange('detected', {{type: 'accessory'}});");
            }
        }

        public void OnDeviceConnectionFailed(IUsbInterface usbInterface)
        {
            // Reported as type 'device' whatever kind of interface failed.
            ExecuteJavascript($"UsbStateChange('connectionfailed', {{type:'device'}});");
        }

        public void OnExecuteJavascript(string javascript)
        {
            ExecuteJavascript(javascript);
        }

        public void OnToast(string toastText)
        {
            // Marshaled to the UI thread because drivers may call this from their own threads.
            Device.BeginInvokeOnMainThread(() =>
            {
                SytaRia.Toast.ToastShort(toastText);
            });
        }

        /// <summary>
        /// Driver debug messages are discarded here.
        /// </summary>
        public void OnDebugOutput(string message)
        {
            // Do nothing
        }

        /// <summary>
        /// The page decides what Back means; returning true suppresses the platform's default back
        /// navigation.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            ExecuteJavascript($"HandleBackButton();");
            return true;
        }

        /// <summary>
        /// Wire shape of the usbCommand payload: a command name plus the raw bytes to send.
        /// </summary>
        private class InvokeWriteToUSBParameters
        {
            [JsonProperty("cmd")]
            public string command;

            [JsonProperty("buffer")]
            public Byte[] buffer;
        }
    }
}
