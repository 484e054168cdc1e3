/*
 * Plain configuration holders: ServerConfig groups general settings with nested ServerDecimals and
 * ServerData objects, each field carrying its default. PosSession holds one session's key, user,
 * IP, expiration and Jwt.
 */
using Nancy;
using PdfSharp.Pdf.IO;
using System;
using static POSSvr.Server;

namespace POSSvr
{
    public class PosSession
    {
        public string key;
        public string userName;
        public string userIp;
        public DateTime expiration;
        public Jwt jwt;
    }

    public class ServerData
    {
        public string ServerFolder = "";
        public int ServerPort = 80;
        public string DatabaseFolder = "";
        public string DatabaseSecondaryFolder = "";
        public string ImagesUrl = "";
        public bool ImagesUrlIsLocal = true;
        public string ImagesFolder = "";
        public double SessionTimeout = 1.0;
        public string LogFolder = "";
    }

    public class ServerDecimals
    {
        /// <summary>
        /// Decimal places are four for prices and two for items unless configured otherwise.
        /// </summary>
        public int prices = 4;
        public int items = 2;
    }

    public class ServerConfig
    {
        public string language = "";
        public string license = "";
        public string currency = "€";
        public string dateFormat = "dd/MM/yyyy";
        public string databaseType = "dbase";
        public ServerDecimals decimals = new ServerDecimals();
        /// <summary>
        /// Nested objects are created eagerly, so they are never null on a freshly constructed
        /// config.
        /// </summary>
        public ServerData Server = new ServerData();
        public Boolean logOperations = true;
        public int logOperationsDays = 180;
    }
}
