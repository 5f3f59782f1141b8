/*
 * Declares a delegate type that takes a file name and returns an open StreamReader.
 */
using System;

using System.IO;

namespace Clash
{
    public delegate System.IO.StreamReader FileOpener(String file_name);
}
