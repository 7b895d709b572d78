# Placeholder toolkit script.
print("Polystuff")
