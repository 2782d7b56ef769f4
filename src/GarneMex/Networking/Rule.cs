/*
 * Holds a rule's exception and target phone number lists, each starting empty; Number wraps one
 * phone string that is set only at construction.
 */
using System;
using System.Collections.Generic;

namespace GarneMex.Networking
{
    public class Rule
    {
        public List<Number> ExceptPhoneNumbers = new List<Number>();
        public List<Number> AppliesTo = new List<Number>();
    }

    public class Number
    {
        public string PhoneNumber { get; private set; }

        public Number(string phoneNumber)
        {
            PhoneNumber = phoneNumber;
        }
    }
}
