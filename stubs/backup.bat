@echo off
net use Z: \\fileserver\shares /persistent:no
net use Y: \\fileserver\backups /persistent:no
robocopy Z:\ Y:\nightly /MIR
net use Z: /delete
net use Y: /delete
