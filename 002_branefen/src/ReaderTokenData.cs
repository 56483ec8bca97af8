/*
 * Pairs a displayed TextBlock with one token's raw text, its parsed value and flags.
 */
using System;
using System.Windows.Controls;

namespace branefen
{
    public class ReaderTokenData
    {
        public TextBlock TextBlock = new TextBlock();
        public bool IsNumeric;
        public Object Data;
        public string RawData;
        public bool IsFill;
    }
}
