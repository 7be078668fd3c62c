using System.Buffers.Binary;

namespace DalraTra.Core;
