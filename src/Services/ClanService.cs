/*
 * Checks internet reachability by synchronously waiting on a GET to a fixed external endpoint
 * through a client with a five-second timeout; success returns true and any exception returns
 * false.
 */
using ChestMaster.Models;
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;
using System.Net.Http;

namespace ChestMaster.Services
{
    public static class ClanService
    {
        private static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        public static bool IsInternetAvailable()
        {
            try
            {
                _ = client.GetStringAsync("http://clients3.google.com/generate_204").Result;
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
