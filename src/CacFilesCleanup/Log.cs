using System;
using System.Data.Common;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace CacFilesCleanup
{
    /// <summary>
    /// Provides all things logging. Wraps NLog so that an actual implementation of ITextLog can easily be replaced.
    /// </summary>
    /// <remarks>
    /// NLog.mdc usage:
    /// http://stackoverflow.com/questions/3207549/what-is-the-preferred-way-to-set-programmatically-variables-used-in-nlog-layouts
    /// </remarks>
    public class Log
    {
        /// <summary>
        /// Its concrete type comes from passing typeof(CustomLogger) to GetCurrentClassLogger; the
        /// casts in the constructors depend on that argument.
        /// </summary>
        private CustomLogger logger;

        /// <summary>
        /// Instantiate NLog to output to a file (for async logging)
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <param name="fileName">The file name.</param>
        public Log(string filePath, string fileName)
        {
            // An NLog layout evaluated on every write, so the file rolls over to a new name each
            // day.
            string timestamp = "${date:format=yyyy-MM-dd}";

            LoggingConfiguration config = new LoggingConfiguration();
            FileTarget fileTarget = new FileTarget();
            config.AddTarget("file", fileTarget);
            // Path and name are concatenated as given: "logs\" and "svc" give
            // "logs\svc_<yyyy-MM-dd>.tsv", so filePath must end with a separator.
            fileTarget.FileName = $"{filePath}{fileName}_{timestamp}.tsv";
            // Tab-separated columns are level, time, clientid, chartnavid, projectid and message,
            // with the stack trace on its own line. Colons are escaped because ':' separates
            // layout options.
            fileTarget.Layout = "\n${level}\t${date:format=yyyy-MM-dd-HH\\:mm\\:ss.fff}\t${mdc:item=clientid}\t${mdc:item=chartnavid}\t${mdc:item=projectid}\t${message}\n${mdc:item=stacktrace}";

            LoggingRule rule = new LoggingRule("*", LogLevel.Debug, fileTarget);
            config.LoggingRules.Add(rule);
            // Replaces the process-wide NLog configuration, so the most recently constructed Log
            // decides the targets for every logger.
            LogManager.Configuration = config;
            logger = (CustomLogger)LogManager.GetCurrentClassLogger(typeof(CustomLogger));
            // With this set, a failing target, such as an unreachable database, throws out of the
            // logging call into the caller instead of being swallowed by NLog.
            LogManager.ThrowExceptions = true; // For Development Testing
        }

        /// <summary>
        /// Instantiate NLog to output to a file (for async logging) and database(for sync logging)
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <param name="fileName">The file name.</param>
        /// <param name="databaseConnection">The database connection.</param>
        public Log(string filePath, string fileName, string databaseConnection)
        {
            string timestamp = "${date:format=yyyy-MM-dd}";

            LoggingConfiguration config = new LoggingConfiguration();
            FileTarget fileTarget = new FileTarget();
            config.AddTarget("file", fileTarget);
            fileTarget.FileName = $"{filePath}{fileName}_{timestamp}.tsv";
            fileTarget.Layout = "\n${level}\t${date:format=yyyy-MM-dd-HH\\:mm\\:ss.fff}\t${mdc:item=clientid}\t${mdc:item=chartnavid}\t${mdc:item=projectid}\t${message}\n${mdc:item=stacktrace}";

            LoggingRule rule = new LoggingRule("*", LogLevel.Debug, fileTarget);
            config.LoggingRules.Add(rule);

            DatabaseTarget databaseTarget = InsertLog(databaseConnection);
            config.AddTarget("database", databaseTarget);
            // Both rules accept Debug and above, so each entry goes to the file and to the
            // database.
            LoggingRule databaseRule = new LoggingRule("*", LogLevel.Debug, databaseTarget);

            config.LoggingRules.Add(databaseRule);
            LogManager.Configuration = config;
            logger = (CustomLogger)LogManager.GetCurrentClassLogger(typeof(CustomLogger));
            LogManager.ThrowExceptions = true; // For Development Testing
        }

        /// <summary>
        /// Instantiate NLog to output to a database (for synchronous logging calls)
        /// </summary>
        /// <param name="databaseConnection">The database connection.</param>
        public Log(string databaseConnection)
        {
            // Create logging configuration
            LoggingConfiguration config = new LoggingConfiguration();

            // Insertion
            DatabaseTarget target = InsertLog(databaseConnection);
            // Database only; nothing is written to a file.
            LoggingRule rule = new LoggingRule("*", LogLevel.Debug, target);

            config.LoggingRules.Add(rule);
            LogManager.Configuration = config;
            logger = (CustomLogger)LogManager.GetCurrentClassLogger(typeof(CustomLogger));
            LogManager.ThrowExceptions = true; // For Development Testing
        }

        /// <summary>
        /// Send to the database an information with context logging properties for tracking the events 
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="projectId">The project unique identifier.</param>
        /// <param name="clientId">The client unique identifier.</param>
        /// <param name="imageId">The chart unique identifier.</param>
        /// <param name="correlationId">The correlation unique identifier for end to end correlation.</param>
        public void Transaction(string message, string projectId, string clientId, string imageId, string correlationId)
        {
            // imageId is stored under the chartnavid key.
            SetLogParameterValues(clientId, projectId, imageId, correlationId, string.Empty);
            logger.Info(message);
        }

        /// <summary>
        /// Send to the database an error with the stack trace and context logging properties for tracking an error
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="stackTrace">The code trace.</param>
        /// <param name="projectId">The project unique identifier.</param>
        /// <param name="clientId">The client unique identifier.</param>
        /// <param name="imageId">The chart unique identifier.</param>
        /// <param name="correlationId">The correlation unique identifier for end to end correlation.</param>
        public void Exception(string message, string stackTrace, string projectId, string clientId, string imageId, string correlationId)
        {
            // Only this method supplies a stack trace; the others pass empty so a trace from an
            // earlier error on the same thread is not reused.
            SetLogParameterValues(clientId, projectId, imageId, correlationId, stackTrace);
            logger.Error(message);
        }

        /// <summary>
        /// Send a simple message to the database
        /// </summary>
        /// <param name="message">The message.</param>
        public void Message(string message)
        {
            // Clears every context key so values set by an earlier Transaction or Exception on
            // this thread do not appear.
            SetLogParameterValues(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
            logger.Info(message);
        }

        /// <summary>
        /// Warning the specified message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="projectId">The project unique identifier.</param>
        /// <param name="clientId">The client unique identifier.</param>
        /// <param name="imageId">The chart unique identifier.</param>
        /// <param name="correlationId">The correlation unique identifier for end to end correlation.</param>
        public void Warning(string message, string projectId, string clientId, string imageId, string correlationId)
        {
            SetLogParameterValues(clientId, projectId, imageId, correlationId, string.Empty);
            logger.Warn(message);
        }

        /// <summary>
        /// Replace the contents of certain diagnostic context parameters
        /// </summary>
        /// <param name="clientId">The client unique identifier.</param>
        /// <param name="projectId">The project unique identifier.</param>
        /// <param name="chartNavId">The chart nav unique identifier.</param>
        /// <param name="correlationId">The correlation unique identifier for end to end correlation.</param>
        /// <param name="stackTrace">The stack trace.</param>
        private void SetLogParameterValues(string clientId, string projectId, string chartNavId, string correlationId, string stackTrace)
        {
            // Every key is set on every call because MDC values outlive a single write.
            logger.SetValue("clientid", clientId);
            logger.SetValue("projectid", projectId);
            logger.SetValue("chartnavid", chartNavId);
            logger.SetValue("correlationid", correlationId);

            if (!string.IsNullOrEmpty(stackTrace))
            {
                // Flattens the trace onto one line: "at A()\r\n   at B()" becomes "at A()   at
                // B()". '|' is literal inside the brackets, so pipe characters are removed too.
                string pattern = @"[\r|\n|\t]";
                stackTrace = Regex.Replace(stackTrace, pattern, string.Empty);
            }

            // Null or empty traces are stored as passed.
            logger.SetValue("stacktrace", stackTrace);
        }

        /// <summary>
        /// For Inserting log data into the database
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        /// <returns></returns>
        /// <exception cref="System.Exception">Throwing an exception when the database target cannot be configured</exception>
        private static DatabaseTarget InsertLog(string connectionString)
        {

            try
            {
                // COMPUTERNAME on Windows, HOSTNAME otherwise, and null if neither is set. Read
                // once when the target is built, not per entry.
                string machineName = System.Environment.GetEnvironmentVariable("COMPUTERNAME") ??
                    System.Environment.GetEnvironmentVariable("HOSTNAME");
                // The stored procedure must accept exactly the parameter names added below.
                DatabaseTarget target = new DatabaseTarget { DBProvider = "sqlserver", ConnectionString = connectionString, CommandText = "CacIntegrationLog_Insert", CommandType = System.Data.CommandType.StoredProcedure };

                DatabaseParameterInfo parameter = new DatabaseParameterInfo { Name = "@CorrelationId", Layout = "${mdc:item=correlationid}" };
                target.Parameters.Add(parameter);

                parameter = new DatabaseParameterInfo { Name = "@ClientId", Layout = "${mdc:item=clientid}" };
                target.Parameters.Add(parameter);

                parameter = new DatabaseParameterInfo { Name = "@ChartNavId", Layout = "${mdc:item=chartnavid}" };
                target.Parameters.Add(parameter);

                parameter = new DatabaseParameterInfo { Name = "@ProjectId", Layout = "${mdc:item=projectid}" };
                target.Parameters.Add(parameter);

                parameter = new DatabaseParameterInfo { Name = "@Application", Layout = "${appdomain:format:{1\\}}" };
                target.Parameters.Add(parameter);

                parameter = new DatabaseParameterInfo { Name = "@LogLevel", Layout = "${level}" };
                target.Parameters.Add(parameter);

                parameter = new DatabaseParameterInfo { Name = "@Message", Layout = "${message}" };
                target.Parameters.Add(parameter);

                // Fixed when the target is built rather than rendered per entry.
                parameter = new DatabaseParameterInfo { Name = "@HostName", Layout = machineName };
                target.Parameters.Add(parameter);

                parameter = new DatabaseParameterInfo { Name = "@StackTrace", Layout = "${mdc:item=stacktrace}" };
                target.Parameters.Add(parameter);
                return target;
            }
            catch (Exception e)
            {
                // Any configuration failure surfaces from the Log constructor that called this.
                throw new Exception("Error in database target configuration", e);
            }

        }
    }
}
