/*
 * Splits a script's text into tokens for the interpreter: the whole text is read into one string,
 * and Scan moves a one-character cursor through it, skipping whitespace and both kinds of comment
 * before it classifies and cuts out the next token. The cursor state (character, offset, column,
 * line) can be saved as an ObjLabel and restored with Reset, so a caller can rewind to any token
 * it has already read. Keywords, operators and stray characters all come back as Sym, so they are
 * told apart only by their text.
 */
using System;
using System.IO;
using System.Text;
using TableSymb;

namespace Alfa
{
    // Лексема
    public class Token
    {
        public int kind;        // вид лексемы
        public string val;      // текст лексемы
        /// <summary>
        /// Zero-based offset of the token's first character in the script text; col and line are
        /// 1-based.
        /// </summary>
        public int pos;         // позиция в тексте
        public int col;         // номер столбца
        public int line;        // номер строки
    }

    // Лексический анализатор: текст скрипта (UTF-8) читается целиком
    public class Scanner
    {
        /// <summary>
        /// Keywords never become Ident: they keep kind Sym, like operators, single characters and
        /// an unclosed quote.
        /// </summary>
        public const int EOF = 0, Ident = 1, Number = 2, RealNumber = 3, Str = 4, Sym = 5;
        /// <summary>
        /// CharAt returns this past the end of the text, and once ch holds it NextCh stops
        /// advancing.
        /// </summary>
        private const char EOFCh = '\uffff';
        /// <summary>
        /// Matched exactly and case-sensitively after a whole word is read, so "Int" is an
        /// identifier.
        /// </summary>
        private static readonly string[] Keywords = { "int", "real", "string", "bool", "file", "server", "comobj",
                                                      "proc", "func", "if", "else", "while", "for", "to", "return", "true", "false" };
        private static readonly string[] Ops2 = { "==", "!=", "<=", ">=", "&&", "||" };

        private string sBuf;    // текст скрипта
        private char ch;        // текущий символ
        private int pos;        // его позиция
        private int col;        // номер столбца
        private int line;       // номер строки

        public Scanner(string FileName)
        {
            using (StreamReader sr = new StreamReader(FileName, Encoding.UTF8))
                Ini(sr.ReadToEnd());
        }

        public Scanner(Stream s)
        {
            s.Position = 0;
            Ini(new StreamReader(s, Encoding.UTF8).ReadToEnd());
        }

        private void Ini(string sText)
        {
            sBuf = sText;
            Reset(new ObjLabel(CharAt(0), 0, 1, 1, 0));
        }

        private char CharAt(int Pos) { return Pos < sBuf.Length ? sBuf[Pos] : EOFCh; }

        private void NextCh()
        {
            if (ch == EOFCh) return;
            if (ch == '\n') { line++; col = 0; }
            ch = CharAt(++pos);
            col++;
        }

        // Метка - состояние сканера в начале лексемы
        public ObjLabel Label(Token t)
        {
            // The character is read again from the buffer, so the label restores the token's start
            // even after scanning has moved past it.
            return new ObjLabel(CharAt(t.pos), t.pos, t.col, t.line, 0);
        }

        // Переход к метке
        public void Reset(ObjLabel Label)
        {
            ch = (char)Label.ch;
            pos = Label.pos;
            col = Label.col;
            line = Label.line;
        }

        // Очередная лексема
        public Token Scan()
        {
            // Whitespace and comments alternate until neither is found, so any run of them is
            // skipped in one call.
            while (true)
            {
                while (char.IsWhiteSpace(ch)) NextCh();
                if (ch == '/' && CharAt(pos + 1) == '/')
                    while (ch != '\n' && ch != EOFCh) NextCh();
                else if (ch == '/' && CharAt(pos + 1) == '*')
                {
                    NextCh(); NextCh();
                    while (ch != EOFCh && !(ch == '*' && CharAt(pos + 1) == '/')) NextCh();
                    NextCh(); NextCh();
                }
                else
                    break;
            }

            Token t = new Token { kind = Sym, pos = pos, col = col, line = line };
            if (ch == EOFCh)
                t.kind = EOF;
            else if (char.IsLetter(ch) || ch == '_')
            {
                while (char.IsLetterOrDigit(ch) || ch == '_') NextCh();
                if (Array.IndexOf(Keywords, sBuf.Substring(t.pos, pos - t.pos)) < 0)
                    t.kind = Ident;
            }
            else if (char.IsDigit(ch))
            {
                t.kind = Number;
                while (char.IsDigit(ch)) NextCh();
                // A real needs a digit after the dot: "2.5" is RealNumber, but "3." gives Number
                // "3" followed by Sym ".".
                if (ch == '.' && char.IsDigit(CharAt(pos + 1)))
                {
                    t.kind = RealNumber;
                    NextCh();
                    while (char.IsDigit(ch)) NextCh();
                }
            }
            else if (ch == '"')
            {
                // строка на одной строке, "" - одна кавычка; незакрытая кавычка - отдельный символ
                t.kind = Str;
                // Each pass consumes one quoted piece, and a quote right after a closing quote
                // starts another. For "a""b" the first pass stops at the inner pair and the second
                // ends after b. val keeps the raw text, including the doubled quote.
                do
                {
                    NextCh();
                    while (ch != '"' && ch != '\n' && ch != EOFCh) NextCh();
                    // With no closing quote on the line, the scanner rewinds to the opening quote
                    // and returns just that one character as Sym.
                    if (ch != '"') { t.kind = Sym; Reset(Label(t)); NextCh(); break; }
                    NextCh();
                } while (ch == '"');
            }
            else if (Array.IndexOf(Ops2, "" + ch + CharAt(pos + 1)) >= 0)
            {
                NextCh(); NextCh();
            }
            else
                NextCh();

            // val is empty for EOF.
            t.val = sBuf.Substring(t.pos, pos - t.pos);
            return t;
        }
    }
}
