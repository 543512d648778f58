/*
 * Holds an activation reply: a numeric code and the activation code text.
 */
using System;

namespace Galvolor.Scada.App.Entity
{
    public class ActivationResponse
    {
        public int code { get; set; }
        public String activationcode { get; set; }

    }
}
