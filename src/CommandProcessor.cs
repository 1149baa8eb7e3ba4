/*
 * Maps lower-case command words to Command entries, each holding a description, usage text and a
 * handler, and dispatches input to them. Input is split into words, and the first word picks the
 * entry. The whole word array is passed to that entry's handler. A false result prints the usage
 * text, and an unknown word prints the command list.
 */
using System;
using System.Collections.Generic;

namespace Talmedor.ShutdownAgent
{
    public class CommandProcessor
    {
        public Dictionary<string, Command> Commands = new Dictionary<string,Command>();

        public CommandProcessor()
        {
            Commands.Add("help", new Command("Show this help",
    			"Help",
    			help) );
        }

        public delegate bool CommandHandlerDelegate(string[] args);

        public class Command
        {
            public string Description;
            public string Usage;
            public CommandHandlerDelegate CommandHandler;

            public Command(string description, string usage, CommandHandlerDelegate commandHandler)
            {
                Description = description;
                Usage = usage;
                CommandHandler = commandHandler;
            }
        }

        public bool help(string[] args)
        {
            Console.WriteLine("Use follwing commands:");
            foreach (var c in Commands)
            {
                Console.WriteLine("{0,-10} {1}", c.Key, c.Value.Description);
            }
            return true;
        }

        public bool PrepareCommand(string commandString)
        {
            // Space, '-' and '/' all separate words, so "-help" splits into an empty first word
            // and "help", and the empty word then takes the unrecognized-command path.
            return PrepareCommand(commandString.Split(' ', '-', '/'));
        }

        public bool PrepareCommand(string[] args)
        {
            if (Commands == null)
                return false;

            bool status;
            try
            {
                // The first word is lower-cased before lookup, so "HELP" finds the "help" entry; a
                // word with no entry throws KeyNotFoundException, which the catch below handles.
                Command command = Commands[args[0].ToLower()];
                if (!(status = command.CommandHandler(args)))
                {
                    Console.WriteLine("Incomplete command");
                    Console.WriteLine("Usage:");
                    Console.WriteLine("\t {0}", command.Usage);
                }
            }
            catch(KeyNotFoundException)
            {
                Console.WriteLine("Unrecognized command: {0}", args[0]);
				// help ignores its argument, so null is passed.
				help(null);
                status = false;
            }
            Console.WriteLine();
            return status;
        }
    }
}
