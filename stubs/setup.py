#!/usr/bin/env python3
"""Stand-in for the installer's setup, which the program expects before its first start. Lays,
where missing: the registry key REG_PATH with License "Installing" and DisplayVersion, the
uninstall entry's DisplayVersion, a first CommonApplicationData/MimeTor/config.ini (values
encrypted as EncryptionManager reads them) and the folder name "mimetor" beside "MimeTor". It
writes no licence key, no DeviceCid and no KeyCid.
    setup.py [--version 1.0.0] [--proxy proxyserver:8080] [--share /usr/share]"""
import argparse, os, sys
sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
import winhost

parser = argparse.ArgumentParser()
parser.add_argument("--version", default="1.0.0")
parser.add_argument("--proxy", default="proxyserver:8080")
parser.add_argument("--share", default="/usr/share", help="Mono's CommonApplicationData")
args = parser.parse_args()

winhost.write_registry(winhost.REG_PATH, {"License": "Installing", "DisplayVersion": args.version}, only_missing=True)
winhost.write_registry(winhost.UNINSTALL_PATH, {"DisplayVersion": args.version}, only_missing=True)
folder = os.path.join(args.share, "MimeTor")
os.makedirs(folder, exist_ok=True)
config = os.path.join(folder, "config.ini")
if not os.path.exists(config):
    with open(config, "w") as f:
        f.write(winhost.config_ini({"proxy": args.proxy, "credentials": "user:password", "enable-logging": "true"}))
if not os.path.lexists(os.path.join(args.share, "mimetor")):
    os.symlink("MimeTor", os.path.join(args.share, "mimetor"))
