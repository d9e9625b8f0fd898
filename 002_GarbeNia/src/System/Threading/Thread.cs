/*
 * Both Sleep overloads have empty bodies, so they return at once without waiting.
 */
using System;

namespace System.Threading
{
    public class Thread{
        public static void Sleep(TimeSpan timeSpan){}
        public static void Sleep(int timeSpan){}
    }
}
