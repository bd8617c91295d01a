// Does the HMI server's part, so the extension can be tried by hand: one command a line on
// standard input, the mapping first and the write value, if any, after it.
using System;
using log4net;
using TcHmiSrv.Core;
using TcHmiSrv.Core.Listeners;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            // The host's logging: to the console, NHibernate only from warnings up.
            var repository = LogManager.GetRepository(typeof(Program).Assembly);
            log4net.Config.BasicConfigurator.Configure(repository, new log4net.Appender.ConsoleAppender { Layout = new log4net.Layout.SimpleLayout() });
            ((log4net.Repository.Hierarchy.Logger)LogManager.GetLogger(repository.Name, "NHibernate").Logger).Level = log4net.Core.Level.Warn;

            var extension = new ServerExtensionCSharpEmpty1.ServerExtensionCSharpEmpty1();
            Console.WriteLine("Init: " + extension.Init());
            RequestListener listener = RequestListener.Created[0];

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Trim().Split(' ', 2);
                if (words[0].Length == 0)
                {
                    continue;
                }

                var command = new Command(words[0]);
                if (words.Length > 1)
                {
                    command.WriteValue = words[1];
                }
                listener.Handle(new CommandGroup { command });

                Console.WriteLine(command.Mapping + ": " + command.ExtensionResult + " " + command.ResultString);
                if (command.ReadValue != null)
                {
                    Console.WriteLine(command.ReadValue);
                }
            }
        }
    }
}
