/*
 * Shape for a reply that holds a nested Result with an untyped config object.
 */
using System;

namespace FenbeTor.Logic.RCLibrary
{
    class ConfigResult
    {
        public Result result;
        private String error;
        public class Result
        {
            private String error;
            public Object config;
        }

    }
}
