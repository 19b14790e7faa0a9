/*
 * Deserialized from settings.json; Environment and ApiUrl choose the REST base URL.
 */
using System;

namespace sdPlugin
{
    class Settings
    {
        public string Environment { get; set; }
        public string ApiUrl { get; set; }
    }
}
