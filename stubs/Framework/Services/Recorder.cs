// Stands in for the metrics recorder and the metrics attribution service: no backend is sent
// anything; each event is appended as one JSON line to events.log in the data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Google.Hpe.Service.Accounts;
using Google.Play.Games.Metrics;
using Google.Protobuf;

namespace Google.Play.Games.Metrics
{
    public interface IRecorderLogger
    {
        void LogInstantEvent(int eventCode, RecordDetails? details);

        void LogInstantEventWithDescriptor(int eventCode, long descriptor, RecordDetails? details);

        void LogInstantEventWithMetric(int eventCode, long metricValue, RecordDetails? details);

        void LogInstantEventWithDescriptorAndMetric(int eventCode, long descriptor, long metricValue, RecordDetails? details);
    }

    /// <summary>The same events, named by their BattlestarEventCode.</summary>
    public static class RecorderLoggerExtensions
    {
        public static void LogInstantEvent(this IRecorderLogger logger, BattlestarEventCode eventCode, RecordDetails? details) =>
            logger.LogInstantEvent((int)eventCode, details);

        public static void LogInstantEventWithDescriptor(this IRecorderLogger logger, BattlestarEventCode eventCode, long descriptor,
            RecordDetails? details) =>
            logger.LogInstantEventWithDescriptor((int)eventCode, descriptor, details);

        public static void LogInstantEventWithMetric(this IRecorderLogger logger, BattlestarEventCode eventCode, long metricValue,
            RecordDetails? details) =>
            logger.LogInstantEventWithMetric((int)eventCode, metricValue, details);

        public static void LogInstantEventWithDescriptorAndMetric(this IRecorderLogger logger, BattlestarEventCode eventCode,
            long descriptor, long metricValue, RecordDetails? details) =>
            logger.LogInstantEventWithDescriptorAndMetric((int)eventCode, descriptor, metricValue, details);
    }
}

namespace Google.Play.Games.Service.Recorder.API
{
    public interface IRecorderModule
    {
        IRecorderLogger GlobalRecorderLogger { get; }

        IRecorderLogger GetAccountRecorderLogger(IAccountController account);
    }

    /// <summary>
    /// Appends to events.log one JSON object per event: time, code (its BattlestarEventCode name
    /// when it has one), codeValue, descriptor, metric, account (the account logger's email) and
    /// details (the RecordDetails message as protobuf JSON).
    /// </summary>
    public sealed class RecorderModule(string dataFolder) : IRecorderModule
    {
        public const string FileName = "events.log";
        private readonly string _file = Path.Combine(dataFolder, FileName);
        private readonly object _sync = new();

        public IRecorderLogger GlobalRecorderLogger => new Logger(this, null);

        public IRecorderLogger GetAccountRecorderLogger(IAccountController account) => new Logger(this, account.Email);

        private void Append(string? account, int eventCode, long? descriptor, long? metric, RecordDetails? details)
        {
            using var buffer = new MemoryStream();
            using (var json = new Utf8JsonWriter(buffer))
            {
                json.WriteStartObject();
                json.WriteString("time", DateTimeOffset.UtcNow);
                json.WriteString("code", Enum.IsDefined((BattlestarEventCode)eventCode) ? ((BattlestarEventCode)eventCode).ToString() : eventCode.ToString());
                json.WriteNumber("codeValue", eventCode);
                if (descriptor is { } d)
                {
                    json.WriteNumber("descriptor", d);
                }
                if (metric is { } m)
                {
                    json.WriteNumber("metric", m);
                }
                if (account != null)
                {
                    json.WriteString("account", account);
                }
                json.WritePropertyName("details");
                json.WriteRawValue(details == null ? "null" : JsonFormatter.Default.Format(details));
                json.WriteEndObject();
            }

            lock (_sync)
            {
                File.AppendAllText(_file, Encoding.UTF8.GetString(buffer.ToArray()) + Environment.NewLine);
            }
        }

        private sealed class Logger(RecorderModule recorder, string? account) : IRecorderLogger
        {
            public void LogInstantEvent(int eventCode, RecordDetails? details) =>
                recorder.Append(account, eventCode, null, null, details);

            public void LogInstantEventWithDescriptor(int eventCode, long descriptor, RecordDetails? details) =>
                recorder.Append(account, eventCode, descriptor, null, details);

            public void LogInstantEventWithMetric(int eventCode, long metricValue, RecordDetails? details) =>
                recorder.Append(account, eventCode, null, metricValue, details);

            public void LogInstantEventWithDescriptorAndMetric(int eventCode, long descriptor, long metricValue, RecordDetails? details) =>
                recorder.Append(account, eventCode, descriptor, metricValue, details);
        }
    }
}

namespace Google.Play.Games.Service.Recorder.API.MetricsAttribution
{
    public enum FirstTimeMetric
    {
        LaunchPcGame = 1,
        LaunchPcGameSucceeded,
        Launch,
        LaunchCommit
    }

    public interface IMetricsAttributionModule
    {
        ClientStateDetails GenerateClientStateDetailsAndSetFirstTimeField(FirstTimeMetric metric, bool setMetric = false,
            bool resetFirstTimeFlag = false);
    }

    /// <summary>
    /// Remembers in first_time_metrics.json (data folder) which metrics have already happened on
    /// this device. The details say whether this is the metric's first time; setMetric records
    /// that the metric happened, resetFirstTimeFlag clears its first-time flag: after either, later
    /// calls no longer report a first time.
    /// </summary>
    public sealed class MetricsAttributionModule : IMetricsAttributionModule
    {
        public const string FileName = "first_time_metrics.json";
        private readonly string _file;
        private readonly HashSet<string> _done;

        public MetricsAttributionModule(string dataFolder)
        {
            _file = Path.Combine(dataFolder, FileName);
            _done = File.Exists(_file) ? JsonSerializer.Deserialize<HashSet<string>>(File.ReadAllText(_file)) ?? [] : [];
        }

        public ClientStateDetails GenerateClientStateDetailsAndSetFirstTimeField(FirstTimeMetric metric, bool setMetric = false,
            bool resetFirstTimeFlag = false)
        {
            lock (_done)
            {
                var details = new ClientStateDetails { IsFirstTime = !_done.Contains(metric.ToString()) };
                if ((setMetric || resetFirstTimeFlag) && _done.Add(metric.ToString()))
                {
                    File.WriteAllText(_file, JsonSerializer.Serialize(_done.Order()));
                }
                return details;
            }
        }
    }
}
