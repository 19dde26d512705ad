/*
 * Wraps a node record so list controls show its name plus a suffix picked by its online flag.
 */
using System;
using System.Collections.Generic;

namespace Allarel
{
    sealed class NodeItem
    {
        public Dictionary<string,object> Data;
        public override string ToString()
        {
            return Json.Text(Data,"name")+(Convert.ToBoolean(Data["online"])?"  ·  可连接":"  ·  暂不可用");
        }
    }
}
