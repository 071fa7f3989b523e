"""Shared by the Python stand-ins for the Windows host: config.ini's value encryption, as
EncryptionManager reads it, and Mono's registry, which keeps each key as a folder holding
values.xml (folders in lower case, value names as written)."""
import base64, hashlib, os
import xml.etree.ElementTree as ET
from cryptography.hazmat.primitives import padding
from cryptography.hazmat.primitives.ciphers import Cipher, algorithms, modes

KEY = hashlib.sha256(b"MimeTor config.ini").digest()
REG_PATH = r"SOFTWARE\MimeTor"
UNINSTALL_PATH = r"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\MimeTor"


def encrypt(plain, iv=None):
    """Base64 of the IV (random unless given) and the AES-256-CBC (PKCS7) cipher text of the UTF-8
    value."""
    iv = iv or os.urandom(16)
    padder = padding.PKCS7(128).padder()
    data = padder.update(plain.encode()) + padder.finalize()
    encryptor = Cipher(algorithms.AES(KEY), modes.CBC(iv)).encryptor()
    return base64.b64encode(iv + encryptor.update(data) + encryptor.finalize()).decode()


def decrypt(text):
    data = base64.b64decode(text)
    decryptor = Cipher(algorithms.AES(KEY), modes.CBC(data[:16])).decryptor()
    unpadder = padding.PKCS7(128).unpadder()
    return (unpadder.update(decryptor.update(data[16:]) + decryptor.finalize()) + unpadder.finalize()).decode()


def config_ini(settings, stable=False):
    """config.ini text: a [Settings] section with every value encrypted; stable text takes each
    IV from its value, so the same settings give the same bytes."""
    return "[Settings]\n" + "".join(
        f"{name} = {encrypt(value, hashlib.sha256(value.encode()).digest()[:16] if stable else None)}\n"
        for name, value in settings.items())


def registry_file(key_path, hive="LocalMachine"):
    root = os.environ.get("MONO_REGISTRY_PATH", "/etc/mono/registry")
    return os.path.join(root, hive, *key_path.lower().split("\\"), "values.xml")


def read_registry(key_path, hive="LocalMachine"):
    path = registry_file(key_path, hive)
    if not os.path.exists(path):
        return {}
    return {v.get("name"): v.text or "" for v in ET.parse(path).getroot()}


def write_registry(key_path, values, only_missing=False, hive="LocalMachine"):
    """Sets string values under HKEY_LOCAL_MACHINE\\key_path (only the absent ones if asked);
    a value of None removes it."""
    path = registry_file(key_path, hive)
    os.makedirs(os.path.dirname(path), exist_ok=True)
    root = ET.parse(path).getroot() if os.path.exists(path) else ET.Element("values")
    present = {v.get("name"): v for v in root}
    for name, value in values.items():
        if name in present:
            if only_missing:
                continue
            root.remove(present[name])
        if value is not None:
            ET.SubElement(root, "value", name=name, type="string").text = value
    ET.ElementTree(root).write(path)
