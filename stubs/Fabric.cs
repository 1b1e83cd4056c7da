// Stand-in for Fabric Answers (Fabric.Answers): prints what it is given.
using System;
using System.Collections.Generic;

namespace Fabric.Answers
{
    public static class Answers
    {
        public static void LogLogin(string method, bool? success, Dictionary<string, object> customAttributes)
            => Console.WriteLine("Answers login " + method + " " + success + " " + string.Join(", ", customAttributes));
    }
}
