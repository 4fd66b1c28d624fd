namespace ParadiseEffect
{
    using System;

    /// <summary>
    /// Thrown by every part of the library when a bundle, its description or a request is invalid.
    /// </summary>
    public class PluginException : Exception
    {
        public PluginException(string message)
            : base(message)
        {
        }
    }
}
