/*
 * Polls one network printer over SNMP for marker supply levels and raises or auto-resolves
 * low-supply alerts. Each run first confirms that the device at the stored IP address still
 * reports the stored MAC address, trying an NBNS query and then the agent's network service, and
 * stops if they differ. It then walks marker indexes 1 to 100, reading index, maximum capacity and
 * current level, turns these into a percentage and compares it with the threshold. Alerts are
 * matched by IP, MAC and marker index in the alert queue.
 */
using System;
using System.Globalization;
using System.Linq;
using AlveNix.Cag.Core.Agent;
using AlveNix.Cag.Core.Agent.ExtensionPoints;
using AlveNix.Cag.Core.Util;
using AlveNix.Cag.Core.Util.Net;
using Mono.Addins;
using NLog;
using System.Collections;

namespace WindowsAgent
{
    [Extension("/Core/Monitors", Id = "{C086D51A-5650-4684-ABEB-A35755469D41}")]
    class SnmpPrinterMonitor : Monitor<SnmpPrinterMonitorData, SnmpPrinterMonitorAlert>
    {
        #region Fields

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Passed to every SNMP send; stays 0 until Initialize runs, and is 0 when it gets no
        /// settings.
        /// </summary>
        private int _snmpRetryCount;
        #endregion

        #region Monitor Base Class

        public override MonitorSchedule Execute()
        {
            // Once disposed, returns None instead of MonitorDelayed and skips polling.
            if (Disposed)
                return MonitorSchedule.None;

            DoMonitor();
            return MonitorSchedule.MonitorDelayed;
        }

        public override void Initialize(IDictionary settings)
        {
            // The cast needs a RetryCount entry holding a boxed int.
            _snmpRetryCount = settings != null ? (int)settings["RetryCount"] : 0;
        }

        private void DoMonitor()
        {
            if (Disposed)
                return;

            // Check to make sure device is still at same ip/mac
            if (MonitorData != null && MonitorData.IpAddress != null && !string.IsNullOrEmpty(MonitorData.MacAddress))
            {
                // Reached only when both IP and expected MAC are set; without a stored MAC the
                // printer is never polled.
                string ipAddress = MonitorData.IpAddress.ToString();

                NBNSData nbnsData = null;
                string currentDeviceMacAddress = string.Empty;

                try
                {
                    var nbns = new NBNS();
                    // Exceptions from the NBNS query are swallowed; a null result or empty MAC
                    // falls back to the network service below.
                    nbnsData = nbns.SendNBNSPacket(ipAddress);
                }
                catch (Exception) { }

                if (nbnsData != null && !String.IsNullOrEmpty(nbnsData.MacAddress))
                    currentDeviceMacAddress = nbnsData.MacAddress;
                else
                {
                    try
                    {
                        currentDeviceMacAddress = TinyIoC.TinyIoCContainer.Current.Resolve<AlveNix.Cag.Core.Agent.Networking.INetwork>().GetMacAddress(System.Net.IPAddress.Parse(ipAddress));
                    }
                    catch (Exception)
                    {
                        // Every failure path leaves an empty string, which never equals the
                        // non-empty expected MAC, so the device is skipped this run.
                        currentDeviceMacAddress = String.Empty;
                    }
                }

                // string.Equals is ordinal, so a MAC written in a different case or format from
                // the stored one also counts as a mismatch.
                if (!currentDeviceMacAddress.Equals(MonitorData.MacAddress))
                {
                    Logger.Warn("SnmpPrinterMonitor - Device at {0} has a different MacAddress ({1}) to what we expect ({2}). Ignoring device.", ipAddress, currentDeviceMacAddress, MonitorData.MacAddress);
                    return;
                }

                using (var snmpSocket = new SNMPSocket())
                {
                    // One packet is reused for all requests; only its ObjectID changes between
                    // sends.
                    var packet = new SNMPPacket
                                     {
                                         PacketType = SnmpType.getRequest,
                                         Community = "public"
                                     };

                    // Get Current level of toner for all printer markers.
                    // Offset .{mark index} from Marker Supplies Level
                    for (int i = 1; i <= 100; i++)
                    {
                        // Each value starts at -1, so a failed or empty reply leaves a value that
                        // fails the checks below.
                        int printerMarkerIndex = -1;
                        int printerMarkerLevel = -1;
                        int printerMarkerMaxCapacity = -1;

                        SNMPPacket outPacket;
                        // Printer Marker Index
                        try
                        {
                            packet.ObjectID = String.Format(CultureInfo.InvariantCulture, "1.3.6.1.2.1.43.11.1.1.2.1.{0}", i);
                            // An error reply skips this index entirely, so capacity and level are
                            // never queried for it.
                            outPacket = snmpSocket.Send(ipAddress, packet, _snmpRetryCount);

                            // SNMPv2: reverse compat w/ rfc1448, so check Error flag
                            // only return true if an Oid is retrieved.
                            if (outPacket != null && outPacket.Error != 0)
                                continue;

                            // The loop counter i is recorded as the index, not the returned value.
                            if (outPacket != null && outPacket.Value != null)
                                printerMarkerIndex = i;
                        }
                        catch { }

                        // Printer Marker Max Capacity
                        try
                        {
                            packet.ObjectID = String.Format(CultureInfo.InvariantCulture, "1.3.6.1.2.1.43.11.1.1.8.1.{0}", i);
                            outPacket = snmpSocket.Send(ipAddress, packet, _snmpRetryCount);
                            if (outPacket != null && outPacket.Value != null)
                                printerMarkerMaxCapacity = Convert.ToInt32(outPacket.Value, CultureInfo.InvariantCulture);
                        }
                        catch { }

                        // Printer Marker Level
                        try
                        {
                            packet.ObjectID = String.Format(CultureInfo.InvariantCulture, "1.3.6.1.2.1.43.11.1.1.9.1.{0}", i);
                            outPacket = snmpSocket.Send(ipAddress, packet, _snmpRetryCount);
                            if (outPacket != null && outPacket.Value != null)
                                printerMarkerLevel = Convert.ToInt32(outPacket.Value, CultureInfo.InvariantCulture);
                        }
                        catch { }

                        // Without a confirmed index, the capacity and level just read are
                        // discarded.
                        if (printerMarkerIndex <= 0)
                            continue;

                        // Example: level 30 and capacity 200 give 30 / 200 * 100 = 15; the cast
                        // truncates, so 19.9 would become 19. The result is used only when both
                        // values are positive.
                        var percentRemaining = (int)((double)printerMarkerLevel / printerMarkerMaxCapacity * 100);

                        // Valid printer marker found
                        if (printerMarkerMaxCapacity > 0 && printerMarkerLevel > 0)
                        {
                            // Alert
                            var alert =
                                AlertsQueue.FirstOrDefault(
                                    a => ((SnmpPrinterMonitorAlert)a).IpAddress.Equals(MonitorData.IpAddress) && ((SnmpPrinterMonitorAlert)a).MacAddress.Equals(MonitorData.MacAddress) && ((SnmpPrinterMonitorAlert)a).MarkerIndex == printerMarkerIndex)
                                    as SnmpPrinterMonitorAlert;

                            // Alert
                            if (percentRemaining < MonitorData.ThreshHold && alert == null)
                            {
                                // A new alert needs the percentage below the threshold and no
                                // queued alert for this IP, MAC and marker; with threshold 20, the
                                // 15 above raises one carrying the threshold and current
                                // percentage.
                                alert = new SnmpPrinterMonitorAlert(MonitorData.InstanceID,
                                    DateTime.Now,
                                    MonitorSchedule.MonitorDelayed,
                                    MonitorData.ThreshHold,
                                    MonitorData.Severity,
                                    MonitorData.Response == null ? false : MonitorData.Response.CreatesTicket,
                                    MonitorData.Response == null ? false : MonitorData.Response.SendsEmails,
                                    MonitorData.AutoResolveMinutes,
                                    MonitorData.IpAddress,
                                    MonitorData.MacAddress,
                                    printerMarkerIndex,
                                    percentRemaining);

                                AlertsQueue.Add(alert);

                                Logger.Info("{0}", alert);
                            }

                            // Auto-Resolve
                            else if (percentRemaining >= MonitorData.ThreshHold && alert != null && alert.AlertStatus != AlertStatus.Resolved)
                            {
                                // Auto Resolve
                                alert.AlertStatus = AlertStatus.Resolved;
                                // The alert is resolved in place and stays in the queue with its
                                // level updated; a refill from 15 to 80 with threshold 20 resolves
                                // it.
                                alert.CurrentLevel = percentRemaining;

                                Logger.Info("{0}", alert);
                            }
                        }
                    }
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (!Disposed)
            {
                // Only the flag changes; Execute and DoMonitor check it to stop polling, and
                // repeated calls do nothing more.
                Disposed = true;
            }
        }

        public override bool CanSuspend { get { return false; } }

        public override string ToString()
        {
            return String.Format(CultureInfo.InvariantCulture, "SnmpPrinterMonitor - '{0}', {1}, {2}%",
                MonitorData.IpAddress, MonitorData.MacAddress, MonitorData.ThreshHold);
        }
        #endregion // Monitor Base Class
    }
}
