/*
 * Message-only exception raised when OLAP data sources don't match the configured warehouse.
 */
using System;

namespace UniversalETL
{
   public class ExceptionWrongMetadata : System.ApplicationException
   {
      public ExceptionWrongMetadata(string aMessage)
         : base(aMessage)
      {
      }
   }
}
