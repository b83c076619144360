/*
 * Pairs a content name with a callback that writes that content to a stream.
 */
using System.IO;

namespace Target.AxUnit
{
    public delegate void WriteContentCallback(Stream outputStream);
    public delegate void WriteContent(string contentName, WriteContentCallback writeCallback);

}
