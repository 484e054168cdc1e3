/*
 * Exception type that carries only a message.
 */
using System;

namespace POSSvr
{
  class ManagerDBException : Exception
  {
    public ManagerDBException(string message) : base(message) { }
  }
}
