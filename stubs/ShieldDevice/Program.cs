// Starts the Shield stand-in: dotnet run --project stubs/ShieldDevice -- [--port 5555] [--prompt accept|decline|none]
using System;
using System.Threading;
using Stubs;

int port = 5555;
PromptAnswer answer = PromptAnswer.Accept;
for (int index = 0; index + 1 < args.Length; index += 2)
{
    if (args[index] == "--port")
        port = int.Parse(args[index + 1]);
    else if (args[index] == "--prompt")
        answer = Enum.Parse<PromptAnswer>(args[index + 1], true);
    else
        throw new ArgumentException("unknown option " + args[index]);
}
using var device = new ShieldDevice(port, answer, Console.Out);
Console.WriteLine("Shield stand-in listening on 127.0.0.1:" + device.Port + "; the prompt is answered: " + answer);
Thread.Sleep(Timeout.Infinite);
