using System;
using System.IO;
using ItachiExample;
