/*
 * Data holder for one command request: its type, either a raw command string or a parameter
 * dictionary, a request id and a blocking flag. Each instance gets its own Guid Id when it is
 * built.
 */
using System;
using System.Collections.Generic;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.Instrument
{
    public class CommandInformation : ICommandInformation
    {
        public CommandInformation()
        {
            // A new Guid is made on every construction and the private setter keeps it fixed
            // afterwards; the other constructors chain here, so they get one too.
            this.Id = Guid.NewGuid();
        }

        public CommandInformation(CommandType commandType, string commandString)
           : this()
        {
            this.CommandType = commandType;
            this.CommandString = commandString;
        }

        public CommandInformation(CommandType commandType, Dictionary<string, object> commandParameters)
            : this()
        {
            this.CommandType = commandType;
            this.CommandParameters = commandParameters;
        }

        public string MatchCommandTypeString { get; set; }
        public int RequestId { get; set; }
        public Guid Id { get; private set; }
        public string CommandString { get; set; }
        public Dictionary<string, object> CommandParameters { get; set; }
        public CommandType CommandType { get; set; }
        public bool IsBlocking { get; set; }
    }
}
