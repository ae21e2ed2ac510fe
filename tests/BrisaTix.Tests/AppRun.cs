/*
 * Drives one run of the app through the static Phone. The constructor installs the app, listens to
 * every shown line, plugs the given devices and accessories, and only then launches MainActivity,
 * so they are already attached when it is created. Tests then send page navigations and poll the
 * collected lines. Dispose unplugs whatever is still plugged, finishes the activity and stops
 * listening. Phone holds global state, so test parallelization is turned off for the assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Android.Hardware.Usb;
using BrisaTix.Droid;
using StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrisaTix.Tests
{
    /// <summary>
    /// BrisaTix launched through the stand-in phone, with the given boards plugged in; collects what the user sees.
    /// </summary>
    internal sealed class AppRun : IDisposable
    {
        private readonly List<string> m_Lines = new List<string>();
        private readonly List<object> m_Plugged = new List<object>();

        public AppRun(params object[] usb)
        {
            Phone.Install(Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml"));
            // Phone.Shown is static and is subscribed before plugging or launching, so start-up
            // lines are collected too. Dispose must unsubscribe, or this run would also collect a
            // later run's lines.
            Phone.Shown += OnShown;
            foreach (object target in usb)
            {
                Plug(target);
            }
            Activity = Phone.Launch<MainActivity>();
        }

        public MainActivity Activity { get; }

        public static UsbDevice Device(int vendorId, int productId, string rules, string productName = null)
        {
            return new UsbDevice(vendorId, productId, productName, new Board(rules));
        }

        public void Plug(object target)
        {
            // Anything that is not a UsbDevice is cast to UsbAccessory, so any other type throws
            // InvalidCastException here and in Unplug.
            if (target is UsbDevice device)
            {
                Phone.Plug(device);
            }
            else
            {
                Phone.Plug((UsbAccessory)target);
            }
            m_Plugged.Add(target);
        }

        public void Unplug(object target)
        {
            if (target is UsbDevice device)
            {
                Phone.Unplug(device);
            }
            else
            {
                Phone.Unplug((UsbAccessory)target);
            }
            m_Plugged.Remove(target);
        }

        /// <summary>The page navigates to hybrid:action?data, as its buttons do.</summary>
        public void Page(string action, string data = "")
        {
            // The data is percent-escaped, so "+15550100" is sent as "hybrid:call?%2B15550100" and
            // the renderer decodes it back.
            Phone.Navigate("hybrid:" + action + "?" + Uri.EscapeDataString(data));
        }

        public string[] Lines
        {
            get
            {
                // OnShown runs on whichever thread calls Phone.Show, so readers get a copy taken
                // under the same lock.
                lock (m_Lines)
                {
                    return m_Lines.ToArray();
                }
            }
        }

        /// <summary>Waits until count lines containing the text are shown; fails with everything shown after the timeout.</summary>
        public string WaitFor(string text, int timeoutMs = 5000, int count = 1)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (true)
            {
                // The search covers every line since the run started, not only lines shown after
                // this call. With count 2 it waits for a second match but still returns the first
                // one.
                string[] lines = Lines.Where(l => l.Contains(text)).ToArray();
                if (lines.Length >= count)
                {
                    return lines[0];
                }
                // Once the deadline passes, the failed assertion throws and ends the loop, listing
                // every line shown so far.
                Assert.True(DateTime.UtcNow < end, $"'{text}' was not shown; shown:\n" + string.Join("\n", Lines));
                Thread.Sleep(20);
            }
        }

        private void OnShown(string line)
        {
            lock (m_Lines)
            {
                m_Lines.Add(line);
            }
        }

        public void Dispose()
        {
            // The list is copied because Unplug removes each target from m_Plugged during the
            // loop.
            foreach (object target in m_Plugged.ToArray())
            {
                Unplug(target);
            }
            Phone.Finish();
            Phone.Shown -= OnShown;
        }
    }
}
