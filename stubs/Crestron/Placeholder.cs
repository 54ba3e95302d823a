namespace Crestron.SimplSharp { }
