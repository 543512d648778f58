#!/usr/bin/python3
"""Stand-in Modbus slave (a device) for ModbusCommunicationClient, built on Debian's pymodbus 3.0.

It answers any unit id, with zero-based addresses 0..9999. Input registers share their data with the
holding registers, and discrete inputs with the coils, so that what a client writes to the writable
tables can be read back from the read-only ones. Prints "ready" once serving.

Debian's pymodbus is importable only by /usr/bin/python3:
  /usr/bin/python3 stubs/Modbus/modbus_slave.py tcp --port 5020
  /usr/bin/python3 stubs/Modbus/modbus_slave.py udp --port 5020
  /usr/bin/python3 stubs/Modbus/modbus_slave.py rtu --device /tmp/scada-ttyB   (see serial_line.sh)
"""
import argparse
import asyncio
import logging

from pymodbus.datastore import ModbusSequentialDataBlock, ModbusServerContext, ModbusSlaveContext
from pymodbus.server.async_io import ModbusTcpServer, ModbusUdpServer, StartAsyncSerialServer
from pymodbus.transaction import ModbusRtuFramer


def context():
    bits = ModbusSequentialDataBlock(0, [False] * 10000)
    registers = ModbusSequentialDataBlock(0, [0] * 10000)
    slave = ModbusSlaveContext(di=bits, co=bits, hr=registers, ir=registers, zero_mode=True)
    return ModbusServerContext(slaves=slave, single=True)


async def main(args):
    if args.kind == "rtu":
        server = await StartAsyncSerialServer(context=context(), framer=ModbusRtuFramer, port=args.device,
                                              baudrate=args.baudrate, parity="N", stopbits=1, bytesize=8,
                                              defer_start=True)
        await server.start()
    else:
        kind = ModbusTcpServer if args.kind == "tcp" else ModbusUdpServer
        server = kind(context(), address=(args.host, args.port), allow_reuse_address=True)
        asyncio.create_task(server.serve_forever())
        await server.serving
    print("ready", flush=True)
    await asyncio.Event().wait()


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("kind", choices=["tcp", "udp", "rtu"])
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=5020)
    parser.add_argument("--device", default="/tmp/scada-ttyB")
    parser.add_argument("--baudrate", type=int, default=9600)
    logging.basicConfig(level=logging.ERROR)
    asyncio.run(main(parser.parse_args()))
