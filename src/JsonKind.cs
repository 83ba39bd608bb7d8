/*
 * Declares six value kinds matching JSON's types: null, boolean, number, string, array and object.
 */
using System;
using UnityEngine;

namespace QuavaRix
{
    public enum JsonKind { Null, Bool, Number, String, Array, Object }
}
