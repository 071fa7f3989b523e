/*
 * Plain data shape for a time-service JSON reply, with property names matching the keys exactly.
 * dst defaults to false when the key is absent, and dst_from and dst_until are typed object so
 * they accept any value.
 */
namespace MimeTor
{
    public class TimeApiResponse
    {
        public int day_of_week { get; set; }
        public int day_of_year { get; set; }
        public string datetime { get; set; }
        public string timezone { get; set; }
        public string utc_datetime { get; set; }
        public string utc_offset { get; set; }
        public int week_number { get; set; }
        public bool dst { get; set; } = false;
        public long unixtime { get; set; }
        public int raw_offset { get; set; }
        public string abbreviation { get; set; }
        public int dst_offset { get; set; }
        public object dst_from { get; set; }
        public object dst_until { get; set; }
        public string client_ip { get; set; }

    }
}
