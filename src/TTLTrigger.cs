/*
 * Schedules a one-shot event for when a host's DNS A record should expire. The constructor asks
 * the configured name server for the host's SOA record, resolves the primary server that record
 * names, queries that server for the A record and takes the first non-zero TTL as the delay. If
 * any step in those lookups throws, the delay falls back to 600 seconds. InitiateAsync then waits
 * until the machine reports a connection, sleeps for the delay, raises OnTtlTriggered once and
 * stops.
 */
using DnsClient;
using DnsClient.Protocol;
using Serilog;
using Serilog.Sinks.File;
using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace MimeTor
{
    public class TTLTrigger
    {

        /// <summary>
        /// Delay from construction to the event, set by the constructor before InitiateAsync reads
        /// it.
        /// </summary>
        TimeSpan timeTillTrigger;
        DateTime triggerSetTime;
        /// <summary>
        /// Static, so it holds the due time computed by whichever instance was constructed most
        /// recently.
        /// </summary>
        static DateTime nextTriggerTime;


        /// <summary>
        /// Handlers attached after the constructor returns are still called, because the event is
        /// read only when the delay ends, not when the wait starts.
        /// </summary>
        public event Action OnTtlTriggered;

        [DllImport("wininet.dll", EntryPoint = "InternetGetConnectedState")] extern static bool InternetGetConnectedState(out int Description, int ReservedValue);
        /// <summary>
        /// Asks wininet whether a connection is reported; the connection-type flags written to the
        /// out value are ignored.
        /// </summary>
        private static bool CheckNet()
        {
            return InternetGetConnectedState(out int Desc, 0);
        }
        string logTag = nameof(TTLTrigger);
        /// <summary>
        /// Only a non-zero TTL or an exception starts the timer; a null result, no authority
        /// records, no answers or only zero TTLs leave it unstarted, and the event then never
        /// fires.
        /// </summary>
        public TTLTrigger(string hostName)
        {
            try
            {
                // The first query goes to the name server address from the settings;
                // IPAddress.Parse throws on a malformed value, which leads to the 600-second
                // fallback.
                var client = new LookupClient(IPAddress.Parse(Properties.Settings.Default.NAME_SERVER));
                var result = client.Query(hostName, QueryType.SOA, QueryClass.IN);


                if (result != null)
                {
                    if (result.Authorities.Count > 0)
                    {
                        Log.ForContext("Tag", logTag).Information($"Found {result.Authorities.Count} Authoritative Answer(s)");

                        String servername = "";
                        foreach (var authority in result.Authorities)
                        {
                            if (authority.RecordType == ResourceRecordType.SOA)
                            {
                                // MName is the zone's primary name server; its trailing root dot
                                // is removed before that name is resolved to addresses.
                                servername = ((SoaRecord)authority).MName.ToString().TrimEnd('.');
                                if (servername != "" && servername != null)
                                {
                                    Log.ForContext("Tag", logTag).Information($"Found Authoritative Name Server at: {servername}");
                                    break;
                                }
                            }
                        }
                        // If nothing matched above, servername is still "" and no address is looked
                        // up for it.
                        IPAddress[] ipAddresses = servername == "" ? new IPAddress[0] : Dns.GetHostEntry(servername).AddressList;
                        Log.ForContext("Tag", logTag).Information($"Found {ipAddresses.Length} IP Address(es) for {servername}");
                        Log.ForContext("Tag", logTag).Information("Using " + ipAddresses[0]);
                        var ns = new NameServer(ipAddresses[0]);
                        // Asking the authoritative server rather than a caching resolver gives the
                        // record's full configured TTL instead of a cache's remaining countdown.
                        result = new LookupClient(ns).Query(hostName, QueryType.A, QueryClass.IN);
                        Int32 TTL = 0;
                        if (result != null)
                        {
                            if (result.Answers.Count > 0)
                            {

                                foreach (var answer in result.Answers)
                                {
                                    // Answers are checked in order and the first non-zero TTL
                                    // wins; for example, TTLs of 0 then 3600 give a one-hour delay
                                    // and a nextTriggerTime one hour after now.
                                    TTL = answer.TimeToLive;
                                    if (TTL != 0)
                                    {
                                        timeTillTrigger = TimeSpan.FromSeconds(TTL);
                                        triggerSetTime = DateTime.Now;
                                        nextTriggerTime = triggerSetTime + timeTillTrigger;
                                        Log.ForContext("Tag", logTag).Information("NextTriggerTime = " + nextTriggerTime.ToString());
                                        Log.ForContext("Tag", logTag).Information("timeTillTrigger = " + timeTillTrigger.ToString());

                                        // Not awaited, so the constructor returns while the wait
                                        // runs.
                                        InitiateAsync();
                                        break;
                                    }
                                    else
                                        Log.ForContext("Tag", logTag).Information("No TTL Found.");
                                }
                            }
                            else
                            {
                                Log.ForContext("Tag", logTag).Information("No Answers Found in A Query Results.");
                            }
                        }
                        else
                        {
                            Log.ForContext("Tag", logTag).Information("No Results Found for A Query.");
                        }
                    }
                    else
                    {
                        Log.ForContext("Tag", logTag).Information("No Authority Record Found in SOA Query.");
                    }

                }
                else
                {
                    Log.ForContext("Tag", logTag).Information("No Results Found in SOA Query.");
                }

            }
            catch (Exception ex)
            {
                Log.ForContext("Tag", logTag).Debug(ex.Message);
                Log.ForContext("Tag", logTag).Debug("Error in calculating DNS TTL, defaulting to 10 minutes");
                // Fallback delay used whenever any lookup above throws.
                timeTillTrigger = TimeSpan.FromSeconds(600);
                triggerSetTime = DateTime.Now;
                nextTriggerTime = triggerSetTime + timeTillTrigger;
                Log.ForContext("Tag", logTag).Debug("NextTriggerTime = " + nextTriggerTime.ToString());
                Log.ForContext("Tag", logTag).Debug("timeTillTrigger = " + timeTillTrigger.ToString());

                InitiateAsync();
            }


        }

        /// <summary>
        /// Until the first await, this runs on the constructor's thread. While no connection is
        /// reported, it waits a second at a time without holding that thread.
        /// </summary>
        private async void InitiateAsync()
        {
            while (true)
            {
                if (CheckNet())
                {
                    try
                    {
                        TimeSpan delay = timeTillTrigger;
                        // A negative span is moved forward a day, because Task.Delay rejects most
                        // negative values; for example, -30 seconds becomes 23:59:30.
                        if (delay < TimeSpan.Zero)
                        {
                            delay = delay.Add(new TimeSpan(24, 0, 0));
                        }
                        await Task.Delay(delay);

                        OnTtlTriggered?.Invoke();
                        // Clearing the event makes handlers fire once, and the loop ends below:
                        // a handler that goes on monitoring starts a trigger of its own.
                        OnTtlTriggered = null;

                    }
                    catch (Exception ex)
                    {
                        // Any exception from the delay or from a handler ends the loop without
                        // retrying.
                        Log.ForContext("Tag", logTag).Debug(ex.Message + "\nCannot calculate DNS TTL, MimeTor will not restart on TTL expiration");
                        break;
                    }
                    break;
                }
                // Offline, the connection is polled every second.
                await Task.Delay(1000);
            }
        }
    }
}
